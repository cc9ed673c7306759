/*
 * Draws one image by driving a ComfyUI server over HTTP and a WebSocket. GenerateAsync opens the
 * socket under a fresh client id and posts the graph from BuildWorkflow with that same id. It then
 * stays in WaitForCompletionAsync until the socket reports the end of this prompt, passing step
 * counts and preview frames to the caller on the way. Only then does it read the prompt's history
 * to find the file the save node wrote, and it downloads that file through the view endpoint. Each
 * HTTP reply goes through ReadSuccessAsync, which turns a failing status into an
 * InvalidOperationException carrying the server's text.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MangaPanelGeneratorWin.Services;

/// <summary>
/// Draws one panel with the ANIMA model through a local ComfyUI server: queues an API-format
/// workflow, follows its progress on ComfyUI's WebSocket and fetches the saved PNG.
/// </summary>
internal sealed class AnimaService : IDisposable
{
    public const int DefaultWidth = 1024;
    public const int DefaultHeight = 1024;
    private const string DiffusionModelName = "anima-preview.safetensors";
    private const string TextEncoderName = "qwen_3_06b_base.safetensors";
    private const string VaeName = "qwen_image_vae.safetensors";
    private const int Steps = 30;
    private const double Cfg = 4.0;
    private const string SamplerName = "er_sde";
    private const string Scheduler = "simple";
    /// <summary>
    /// Key of the SaveImage node in BuildWorkflow and also the key read from the history's outputs
    /// after the run, so both sides stay in step through this one constant.
    /// </summary>
    private const string SaveNode = "9";

    private static readonly Uri ServerUri = new("http://127.0.0.1:8188/");

    /// <summary>
    /// The timeout covers the history and image requests only; the wait for the run itself is on
    /// the WebSocket and ends with the caller's token.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = ServerUri,
        Timeout = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// Either reporter may be null, since every report goes through ?., and a null negative prompt
    /// is sent as an empty string; the result is the raw body of the view download.
    /// </summary>
    public async Task<byte[]> GenerateAsync(string positivePrompt, string negativePrompt, int width, int height, IProgress<string> progress, IProgress<byte[]> previewProgress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(positivePrompt);
        // One id names both the socket and the queued prompt (client_id below), which is how the
        // server sends this run's events to this socket.
        string clientId = Guid.NewGuid().ToString("N");
        using var socket = new ClientWebSocket();
        // The socket is opened before queueing so no message of this run is missed.
        await socket.ConnectAsync(new Uri($"ws://{ServerUri.Authority}/ws?clientId={clientId}"), cancellationToken);

        var request = new JsonObject
        {
            ["prompt"] = BuildWorkflow(positivePrompt, negativePrompt ?? string.Empty, width, height),
            ["client_id"] = clientId,
        };
        using HttpResponseMessage response = await _httpClient.PostAsJsonAsync("prompt", request, cancellationToken);
        // A rejected workflow, such as one with a latent size the server refuses, ends here with
        // the server's error text in the exception.
        string responseText = await ReadSuccessAsync(response, "queue", cancellationToken);
        string promptId = JsonNode.Parse(responseText)?["prompt_id"]?.GetValue<string>()
            ?? throw new InvalidOperationException("ComfyUI returned no prompt id.");
        progress?.Report("Queued.");

        await WaitForCompletionAsync(socket, promptId, progress, previewProgress, cancellationToken);
        // Only the close frame is sent; the method does not wait for the server's reply, and the
        // using declaration disposes the socket when GenerateAsync returns.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);

        using HttpResponseMessage historyResponse = await _httpClient.GetAsync($"history/{promptId}", cancellationToken);
        // Walks history, then the prompt id, outputs, the save node, images and the first entry; a
        // missing level yields null through ?. and leads to the throw below.
        JsonNode? image = JsonNode.Parse(await ReadSuccessAsync(historyResponse, "history", cancellationToken))?[promptId]?["outputs"]?[SaveNode]?["images"]?[0];
        if (image is null)
        {
            throw new InvalidOperationException("ComfyUI finished without an image.");
        }

        // Each part is escaped, a missing subfolder becomes empty and a missing type becomes
        // output; a file anima_1.png with no subfolder gives
        // view?filename=anima_1.png&subfolder=&type=output.
        string query = $"view?filename={Uri.EscapeDataString((string)image["filename"]!)}&subfolder={Uri.EscapeDataString((string?)image["subfolder"] ?? string.Empty)}&type={Uri.EscapeDataString((string?)image["type"] ?? "output")}";
        using HttpResponseMessage imageResponse = await _httpClient.GetAsync(query, cancellationToken);
        // On failure ReadSuccessAsync is called only for its throw; on success the body is read
        // below as bytes, not text.
        if (!imageResponse.IsSuccessStatusCode)
        {
            await ReadSuccessAsync(imageResponse, "image download", cancellationToken);
        }

        progress?.Report("Done.");
        return await imageResponse.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Unloads the models and frees ComfyUI's memory, so the local planner has room for its own
    /// model afterwards.
    /// </summary>
    public async Task ReleaseCachedModelsAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.PostAsJsonAsync("free", new { unload_models = true, free_memory = true }, cancellationToken);
        await ReadSuccessAsync(response, "memory release", cancellationToken);
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Nodes are keyed by string id and joined by Link, a [node id, output index] pair that feeds
    /// one node's output into another's input; Link("2", 0), for example, gives both text encoders
    /// the CLIPLoader's first output. A new seed is drawn on every call, so the same prompt gives
    /// different images.
    /// </summary>
    private static JsonObject BuildWorkflow(string positivePrompt, string negativePrompt, int width, int height)
    {
        static JsonObject Node(string classType, JsonObject inputs) => new() { ["class_type"] = classType, ["inputs"] = inputs };
        static JsonArray Link(string node, int output) => new(node, output);
        return new JsonObject
        {
            ["1"] = Node("UNETLoader", new() { ["unet_name"] = DiffusionModelName, ["weight_dtype"] = "default" }),
            ["2"] = Node("CLIPLoader", new() { ["clip_name"] = TextEncoderName, ["type"] = "qwen_image" }),
            ["3"] = Node("VAELoader", new() { ["vae_name"] = VaeName }),
            ["4"] = Node("CLIPTextEncode", new() { ["text"] = positivePrompt, ["clip"] = Link("2", 0) }),
            ["5"] = Node("CLIPTextEncode", new() { ["text"] = negativePrompt, ["clip"] = Link("2", 0) }),
            ["6"] = Node("EmptyLatentImage", new() { ["width"] = width, ["height"] = height, ["batch_size"] = 1 }),
            ["7"] = Node("KSampler", new()
            {
                ["model"] = Link("1", 0),
                ["positive"] = Link("4", 0),
                ["negative"] = Link("5", 0),
                ["latent_image"] = Link("6", 0),
                ["seed"] = Random.Shared.NextInt64(0, long.MaxValue),
                ["steps"] = Steps,
                ["cfg"] = Cfg,
                ["sampler_name"] = SamplerName,
                ["scheduler"] = Scheduler,
                ["denoise"] = 1.0,
            }),
            ["8"] = Node("VAEDecode", new() { ["samples"] = Link("7", 0), ["vae"] = Link("3", 0) }),
            [SaveNode] = Node("SaveImage", new() { ["images"] = Link("8", 0), ["filename_prefix"] = "anima" }),
        };
    }

    /// <summary>
    /// Returns only on this prompt's end event and throws on an execution_error or a close frame,
    /// so a run that never ends is stopped only by the caller's token.
    /// </summary>
    private static async Task WaitForCompletionAsync(ClientWebSocket socket, string promptId, IProgress<string> progress, IProgress<byte[]> previewProgress, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            // Reset per message; a message longer than the 64 KB buffer arrives in parts that are
            // appended here until EndOfMessage.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new InvalidOperationException("ComfyUI closed the connection before the image was finished.");
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            byte[] bytes = message.ToArray();
            // Binary messages skip the prompt filter below; preview bytes are passed on whatever
            // format the header names, and other binary events are dropped.
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Event 1 is a preview: 4 bytes event, 4 bytes image format, then the image.
                if (bytes.Length > 8 && BinaryPrimitives.ReadUInt32BigEndian(bytes) == 1)
                {
                    previewProgress?.Report(bytes[8..]);
                }

                continue;
            }

            JsonNode? node = JsonNode.Parse(Encoding.UTF8.GetString(bytes));
            JsonNode? data = node?["data"];
            // Other clients' runs share the socket's broadcast messages; only this prompt counts.
            if (data?["prompt_id"] is JsonNode id && id.GetValue<string>() != promptId)
            {
                continue;
            }

            // Messages without a prompt id, such as status events, reach this switch and match no
            // case; a progress event gives, for example, "Step 15/30".
            switch ((string?)node?["type"])
            {
                case "progress":
                    progress?.Report($"Step {data?["value"]}/{data?["max"]}");
                    break;
                case "execution_error":
                    throw new InvalidOperationException("ANIMA generation failed: " + ((string?)data?["exception_message"] ?? "unknown error"));
                // An executing event with a null node marks the end of the prompt; requiring
                // prompt_id keeps id-less messages of that type from ending the wait.
                case "executing" when (data?["node"] is null && data?["prompt_id"] is not null):
                    return;
            }
        }
    }

    /// <summary>
    /// The body is read before the status is checked so that, on failure, it can go into the
    /// exception next to the step name, as in "ComfyUI queue failed: ...".
    /// </summary>
    private static async Task<string> ReadSuccessAsync(HttpResponseMessage response, string step, CancellationToken cancellationToken)
    {
        string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // As in the planner, a large error body is cut to 1000 characters.
            throw new InvalidOperationException($"ComfyUI {step} failed: " + responseText[..Math.Min(responseText.Length, 1000)]);
        }

        return responseText;
    }
}
