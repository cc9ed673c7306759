/*
 * Makes sure the local model servers are up before the LocalModels test collection runs. If ports
 * 8188 and 11434 both accept a TCP connection, it does nothing. Otherwise it finds the stubs
 * folder above the test output, starts that project with dotnet run and polls both ports every 250
 * ms for up to three minutes. Only a process it started is killed, with its children, when the
 * collection ends.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace MangaPanelGeneratorWin.Tests;

/// <summary>Starts stubs/LocalModels (Ollama and ComfyUI stand-ins) unless it is already listening.</summary>
public sealed class LocalModelsFixture : IDisposable
{
    private readonly Process? _process;

    public LocalModelsFixture()
    {
        if (Listening(8188) && Listening(11434))
        {
            return;
        }

        string root = AppContext.BaseDirectory;
        // Climbs one parent directory at a time; GetDirectoryName gives null at the root, which
        // ends the search with an exception.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs/ not found above the test output");
        }

        _process = Process.Start(new ProcessStartInfo("dotnet", $"run --project \"{Path.Combine(root, "stubs", "LocalModels")}\"") { UseShellExecute = false });
        var clock = Stopwatch.StartNew();
        while (!(Listening(8188) && Listening(11434)))
        {
            if (clock.Elapsed > TimeSpan.FromMinutes(3) || _process!.HasExited)
            {
                throw new InvalidOperationException("The local model stand-ins did not start.");
            }

            Thread.Sleep(250);
        }
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
    }
}

[CollectionDefinition("LocalModels")]
public sealed class LocalModelsCollection : ICollectionFixture<LocalModelsFixture>
{
}

/// <summary>Records reports synchronously, unlike Progress&lt;T&gt;, which posts them later.</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = new();

    public void Report(T value)
    {
        lock (Items)
        {
            Items.Add(value);
        }
    }
}
