/*
 * Runs AnimaService against the local ComfyUI server that the LocalModels collection starts,
 * checking a finished image, a rejected size and a cancelled call.
 */
using System.Buffers.Binary;
using MangaPanelGeneratorWin.Services;

namespace MangaPanelGeneratorWin.Tests;

[Collection("LocalModels")]
public sealed class AnimaServiceTests
{
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    [Fact]
    public async Task GenerateAsync_returns_a_png_of_the_asked_size_and_reports_progress()
    {
        using var service = new AnimaService();
        var progress = new Recorder<string>();
        var previews = new Recorder<byte[]>();

        byte[] png = await service.GenerateAsync("a girl on a rooftop", "text", 768, 512, progress, previews, CancellationToken.None);

        Assert.Equal(PngSignature, png[..8]);
        // A PNG holds width and height big-endian after the 8-byte signature, the 4-byte chunk
        // length and the IHDR tag, so at offsets 16 and 20.
        Assert.Equal(768, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(512, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        Assert.Contains(progress.Items, message => message.StartsWith("Step ", StringComparison.Ordinal));
        Assert.Equal(PngSignature, Assert.Single(previews.Items)[..8]);
        await service.ReleaseCachedModelsAsync(CancellationToken.None);
    }

    [Fact]
    public async Task GenerateAsync_throws_the_servers_reason_for_a_rejected_workflow()
    {
        using var service = new AnimaService();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.GenerateAsync("a cat", "", 770, 512, null!, null!, CancellationToken.None));
        Assert.Contains("not a multiple of 8", error.Message);
    }

    [Fact]
    public async Task GenerateAsync_stops_when_cancelled()
    {
        using var service = new AnimaService();
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled before the call, so the first awaited step, the socket connect,
        // throws.
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.GenerateAsync("a cat", "", 512, 512, null!, null!, cancellation.Token));
    }
}
