// Stand-in for a ComfyUI server with the ANIMA model: the HTTP API (/prompt, /history/{id}, /view,
// /free) and the /ws progress socket. It checks a queued workflow as ComfyUI does before running it,
// then "renders" a PNG of the latent's size whose colours come from a hash of the prompt text; no
// model runs.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LocalModels;

internal sealed class ComfyUiStub
{
    private static readonly HashSet<string> KnownNodes = new(StringComparer.Ordinal)
    {
        "UNETLoader", "CLIPLoader", "VAELoader", "CLIPTextEncode", "EmptyLatentImage", "KSampler", "VAEDecode", "SaveImage",
    };

    private readonly ConcurrentDictionary<string, WebSocket> _sockets = new();
    private readonly ConcurrentDictionary<string, JsonObject> _history = new();
    private readonly ConcurrentDictionary<string, byte[]> _images = new();

    public void Map(IEndpointRouteBuilder routes)
    {
        routes.Map("/ws", async (HttpContext context, string? clientId) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            string id = clientId ?? Guid.NewGuid().ToString("N");
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            _sockets[id] = socket;
            // This stub's status message holds only the sid, while ComfyUI's also carries the
            // queue state.
            await SendJsonAsync(socket, new JsonObject { ["type"] = "status", ["data"] = new JsonObject { ["sid"] = id } });
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open && (await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close)
                {
                }

                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                _sockets.TryRemove(id, out _);
            }

            return Results.Empty;
        });

        routes.MapPost("/prompt", async (HttpRequest request) =>
        {
            JsonNode? body = await JsonNode.ParseAsync(request.Body);
            JsonObject? workflow = body?["prompt"] as JsonObject;
            string? error = workflow is null ? "no prompt" : Check(workflow);
            if (error is not null)
            {
                return Results.Json(new JsonObject { ["error"] = new JsonObject { ["type"] = "prompt_outputs_failed_validation", ["message"] = error } }, statusCode: 400);
            }

            string promptId = Guid.NewGuid().ToString();
            // The run starts at once, alongside any other run, while ComfyUI executes queued
            // prompts one at a time.
            _ = RunAsync(promptId, workflow!, (string?)body?["client_id"] ?? string.Empty);
            return Results.Json(new { prompt_id = promptId, number = _history.Count, node_errors = new { } });
        });

        routes.MapGet("/history/{id}", (string id) =>
            Results.Json(_history.TryGetValue(id, out JsonObject? entry) ? new JsonObject { [id] = entry.DeepClone() } : new JsonObject()));
        routes.MapGet("/view", (string filename) =>
            _images.TryGetValue(filename, out byte[]? png) ? Results.Bytes(png, "image/png") : Results.NotFound());
        routes.MapPost("/free", () =>
        {
            // Here /free only drops the stored images, so /view then answers 404 for earlier
            // files; ComfyUI's /free unloads models and frees memory, and saved outputs stay
            // viewable.
            _images.Clear();
            return Results.Json(new { });
        });
    }

    /// <summary>The checks ComfyUI makes before queueing, for the nodes the app sends.</summary>
    private static string? Check(JsonObject workflow)
    {
        foreach ((string id, JsonNode? node) in workflow)
        {
            string? type = (string?)node?["class_type"];
            if (type is null || !KnownNodes.Contains(type) || node?["inputs"] is not JsonObject inputs)
            {
                return $"Node {id}: invalid node type '{type}'";
            }

            foreach ((string name, JsonNode? value) in inputs)
            {
                if (value is JsonArray link && (link.Count != 2 || !workflow.ContainsKey((string?)link[0] ?? "")))
                {
                    return $"Node {id}: input '{name}' links to a missing node";
                }
            }

            if (type == "EmptyLatentImage")
            {
                foreach (string side in new[] { "width", "height" })
                {
                    int size = (int?)inputs[side] ?? 0;
                    if (size < 16 || size > 16384 || size % 8 != 0)
                    {
                        return $"Node {id}: value {side} {size} is not a multiple of 8 between 16 and 16384";
                    }
                }
            }
        }

        return workflow.Any(pair => (string?)pair.Value?["class_type"] == "SaveImage") ? null : "Prompt has no outputs";
    }

    private async Task RunAsync(string promptId, JsonObject workflow, string clientId)
    {
        JsonObject latent = Inputs(workflow, "EmptyLatentImage");
        string text = string.Concat(workflow.Where(pair => (string?)pair.Value?["class_type"] == "CLIPTextEncode").Select(pair => (string?)pair.Value!["inputs"]!["text"]));
        string saveNode = workflow.First(pair => (string?)pair.Value?["class_type"] == "SaveImage").Key;
        int steps = (int?)Inputs(workflow, "KSampler")["steps"] ?? 1;
        byte[] png = Png((int)latent["width"]!, (int)latent["height"]!, text);
        _sockets.TryGetValue(clientId, out WebSocket? socket);

        await SendJsonAsync(socket, new JsonObject { ["type"] = "execution_start", ["data"] = new JsonObject { ["prompt_id"] = promptId } });
        // Sends three progress events (the first step, half and all) instead of ComfyUI's one per
        // step: with 30 steps it sends 1, 15 and 30, and the preview frame goes out only with 15.
        foreach (int value in new[] { 1, steps / 2, steps })
        {
            await SendJsonAsync(socket, new JsonObject { ["type"] = "progress", ["data"] = new JsonObject { ["value"] = value, ["max"] = steps, ["prompt_id"] = promptId } });
            if (value == steps / 2 && socket is { State: WebSocketState.Open })
            {
                // Binary preview frame: event 1, format 2 (PNG), then the image.
                byte[] frame = new byte[8 + png.Length];
                BinaryPrimitives.WriteUInt32BigEndian(frame, 1);
                BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), 2);
                png.CopyTo(frame, 8);
                await socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }

        string filename = $"anima_{promptId[..8]}.png";
        _images[filename] = png;
        _history[promptId] = new JsonObject
        {
            ["outputs"] = new JsonObject { [saveNode] = new JsonObject { ["images"] = new JsonArray(new JsonObject { ["filename"] = filename, ["subfolder"] = "", ["type"] = "output" }) } },
        };
        await SendJsonAsync(socket, new JsonObject { ["type"] = "executing", ["data"] = new JsonObject { ["node"] = null, ["prompt_id"] = promptId } });
    }

    private static JsonObject Inputs(JsonObject workflow, string classType) =>
        (JsonObject)workflow.First(pair => (string?)pair.Value?["class_type"] == classType).Value!["inputs"]!;

    private static async Task SendJsonAsync(WebSocket? socket, JsonObject message)
    {
        if (socket is { State: WebSocketState.Open })
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    /// <summary>An RGB PNG: a diagonal blend of two colours taken from the prompt's hash.</summary>
    internal static byte[] Png(int width, int height, string prompt)
    {
        uint hash = prompt.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
        byte[] from = { (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16) };
        byte[] to = { (byte)~from[1], (byte)~from[2], (byte)~from[0] };
        var raw = new byte[height * (width * 3 + 1)];
        for (int y = 0, i = 0; y < height; y++)
        {
            raw[i++] = 0;
            for (int x = 0; x < width; x++)
            {
                int t = (x + y) * 255 / Math.Max(1, width + height - 2);
                for (int c = 0; c < 3; c++)
                {
                    raw[i++] = (byte)((from[c] * (255 - t) + to[c] * t) / 255);
                }
            }
        }

        using var output = new MemoryStream();
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(output, "IHDR", header);
        using (var compressed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            {
                zlib.Write(raw);
            }

            WriteChunk(output, "IDAT", compressed.ToArray());
        }

        WriteChunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        output.Write(number);
        output.Write(typed);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
        }

        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        output.Write(number);
    }
}
