// Stand-in for Ollama's POST /api/chat (non-streamed), answering the three requests that
// OllamaMangaPlanner sends: a story plan, a review of a draft plan, and balloon anchors for a panel.
// Plans are built from the request's concept, preset and page count; no model runs.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LocalModels;

internal static class OllamaStub
{
    private static readonly string[] Cells =
    {
        "top-left", "top-center", "top-right", "middle-left", "middle-center",
        "middle-right", "bottom-left", "bottom-center", "bottom-right",
    };

    private static readonly string[] SpeechPresets = { "speech-oval", "speech-round", "scream-jagged", "thought-cloud", "speech-soft-box" };

    public static void Map(IEndpointRouteBuilder routes) => routes.MapPost("/api/chat", async (HttpRequest request) =>
    {
        JsonNode body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
        // Only the last user message is read, while Ollama answers from the whole message list.
        // The reply is always one non-streamed object without Ollama's created_at and timing
        // fields, whereas Ollama streams unless the request sets stream to false.
        JsonNode? user = body["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user");
        string content = (string?)user?["content"] ?? string.Empty;
        JsonNode answer;
        if (user?["images"] is JsonArray { Count: > 0 })
        {
            answer = Anchors(content);
        }
        else
        {
            JsonNode ask = JsonNode.Parse(content) ?? new JsonObject();
            answer = ask["draftPlan"]?.DeepClone() ?? Plan((string?)ask["concept"] ?? "", (string?)ask["preset"] ?? "", (int?)ask["pageCount"] ?? 1);
        }

        return Results.Json(new { model = (string?)body["model"], message = new { role = "assistant", content = answer.ToJsonString() }, done = true });
    });

    /// <summary>The requested anchors follow the "Requested anchors: " line as JSON.</summary>
    private static JsonNode Anchors(string content)
    {
        const string marker = "Requested anchors: ";
        int start = content.LastIndexOf(marker, StringComparison.Ordinal);
        JsonArray requested = start < 0 ? new JsonArray() : JsonNode.Parse(content[(start + marker.Length)..])!.AsArray();
        var anchors = new JsonArray();
        foreach (JsonNode? item in requested)
        {
            int cell = Math.Max(0, Array.IndexOf(Cells, (string?)item?["SpeakerPlacement"]));
            anchors.Add(new JsonObject { ["index"] = (int?)item?["Index"], ["x"] = 167 + cell % 3 * 333, ["y"] = 167 + cell / 3 * 333 });
        }

        return new JsonObject { ["anchors"] = anchors };
    }

    private static JsonNode Plan(string concept, string preset, int pageCount)
    {
        string[] words = concept.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string title = string.Join(' ', words.Take(6));
        string[] cast = { "Aki", "Ren" };
        int seed = concept.Aggregate(17, (hash, c) => hash * 31 + c) & int.MaxValue;
        var pages = new JsonArray();
        for (int page = 0; page < pageCount; page++)
        {
            var panels = new JsonArray();
            int panelCount = 1 + (seed + page) % 4;
            for (int panel = 0; panel < panelCount; panel++)
            {
                string speaker = cast[(page + panel) % cast.Length];
                var balloons = new JsonArray
                {
                    Balloon(SpeechPresets[(page + panel) % SpeechPresets.Length], $"{speaker}: beat {panel + 1} of page {page + 1}.", Cells[(panel * 2) % 9], speaker, Cells[(panel * 2 + 4) % 9]),
                };
                if (panel == 0)
                {
                    balloons.Add(Balloon("caption-box", title, "bottom-right", "narrator", "bottom-right"));
                }

                panels.Add(new JsonObject
                {
                    ["storyBeat"] = $"Page {page + 1}, panel {panel + 1}: {title}",
                    ["positivePrompt"] = $"{speaker}, a young manga character, in a scene about {title}, {preset} manga inking",
                    ["negativePrompt"] = "extra limbs",
                    ["balloons"] = balloons,
                });
            }

            pages.Add(new JsonObject { ["panels"] = panels });
        }

        return new JsonObject
        {
            ["version"] = 1,
            ["preset"] = preset,
            ["title"] = title.Length > 120 ? title[..120] : title,
            ["synopsis"] = concept.Length > 800 ? concept[..800] : concept,
            ["stylePrompt"] = $"{preset} manga, black and white, screentone",
            ["negativePrompt"] = "blurry",
            ["cast"] = new JsonArray(cast.Select(name => (JsonNode)new JsonObject { ["name"] = name, ["appearance"] = $"{name}, short dark hair, school uniform" }).ToArray()),
            ["pages"] = pages,
        };
    }

    private static JsonObject Balloon(string presetId, string text, string placement, string speaker, string speakerPlacement) => new()
    {
        ["presetId"] = presetId,
        ["text"] = text,
        ["placement"] = placement,
        ["speaker"] = speaker,
        ["speakerPlacement"] = speakerPlacement,
    };
}
