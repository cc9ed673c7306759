// Stand-in host for the two local model servers the app needs: Ollama (OllamaStub.cs) on
// 127.0.0.1:11434 and ComfyUI with the ANIMA model (ComfyUiStub.cs) on 127.0.0.1:8188. It computes
// its answers from each request, so the app's services can run end to end without the models.
using LocalModels;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:11434", "http://127.0.0.1:8188");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
OllamaStub.Map(app.MapGroup("").RequireHost("*:11434"));
new ComfyUiStub().Map(app.MapGroup("").RequireHost("*:8188"));
app.Run();
