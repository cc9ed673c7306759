/*
 * Turns a WinUI drag-and-drop payload into either a bubble preset, recognised by a text prefix
 * followed by JSON, or a list of image files. Image extraction tries three sources in order:
 * dropped storage files, a bitmap stream, then an image reference. It returns as soon as one
 * source yields an image.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MangaPanelGeneratorWin;

public sealed partial class MainWindow : Window
{
    private async Task<byte[]> ReadAllBytesAsync(StorageFile file)
    {
        var buffer = await FileIO.ReadBufferAsync(file);
        var bytes = new byte[(int)buffer.Length];
        DataReader.FromBuffer(buffer).ReadBytes(bytes);
        return bytes;
    }

    private async Task<byte[]> ReadAllBytesAsync(IRandomAccessStreamWithContentType stream)
    {
        // Rewinds first so a stream that was already partly read still yields its full content.
        stream.Seek(0);
        using var reader = new DataReader(stream);
        // ReadBytes can only consume what LoadAsync has buffered, so the whole stream size is
        // loaded before copying.
        await reader.LoadAsync((uint)stream.Size);
        var bytes = new byte[(int)stream.Size];
        reader.ReadBytes(bytes);
        return bytes;
    }

    private async Task<BubblePresetDragPayload> TryGetBubblePresetDragPayloadAsync(DataPackageView dataView)
    {
        if (!dataView.Contains(StandardDataFormats.Text))
        {
            return null;
        }

        try
        {
            var text = await dataView.GetTextAsync();
            // For example "mpg-bubble:{...}" passes, and only the JSON after the prefix is
            // deserialized.
            if (string.IsNullOrWhiteSpace(text) || !text.StartsWith("mpg-bubble:", StringComparison.Ordinal))
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<BubblePresetDragPayload>(
                text.Substring("mpg-bubble:".Length),
                _jsonSerializerOptions);
            // JSON that carries the prefix but a different Type is rejected, so only bubble
            // presets are accepted.
            return string.Equals(payload?.Type, "bubble-preset", StringComparison.Ordinal) ? payload : null;
        }
        catch (Exception)
        {
            // Any read or parse failure is treated as "not a preset" rather than failing the drop.
            return null;
        }
    }

    private async Task<List<HostDroppedFile>> TryGetNativeDroppedFilesAsync(DataPackageView dataView)
    {
        var droppedFiles = new List<HostDroppedFile>();

        if (dataView.Contains(StandardDataFormats.StorageItems))
        {
            var items = await dataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                // Folders and other non-file storage items are ignored.
                if (item is not StorageFile storageFile)
                {
                    continue;
                }

                var mimeType = GetImageContentType(storageFile);
                if (!mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var bytes = await ReadAllBytesAsync(storageFile);
                droppedFiles.Add(CreateDroppedFile(storageFile.Name, mimeType, bytes));
            }

            // If none of the storage items were images, the bitmap source is tried next.
            if (droppedFiles.Count > 0)
            {
                TraceDragBridge($"native drop payload resolved from storage items: {droppedFiles.Count} file(s)");
                return droppedFiles;
            }
        }

        if (dataView.Contains(StandardDataFormats.Bitmap))
        {
            var bitmap = await dataView.GetBitmapAsync();
            using var stream = await bitmap.OpenReadAsync();
            // A stream with no content type is assumed to be PNG. The generated name ends in .png
            // whatever the type is.
            var contentType = string.IsNullOrWhiteSpace(stream.ContentType) ? "image/png" : stream.ContentType;
            var bytes = await ReadAllBytesAsync(stream);
            if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && bytes.Length > 0)
            {
                droppedFiles.Add(CreateDroppedFile($"dragged-image-{DateTime.Now:yyyyMMdd-HHmmss}.png", contentType, bytes));
                TraceDragBridge($"native drop payload resolved from bitmap stream: {droppedFiles.Count} file(s)");
                return droppedFiles;
            }
        }

        var imageReference = await TryGetDroppedImageReferenceAsync(dataView);
        if (imageReference is not null)
        {
            TraceDragBridge($"native drop payload resolved to image reference '{imageReference}'");
            // A data URL is decoded locally first; only if that fails is the reference downloaded.
            if (TryCreateDroppedFileFromDataUrl(imageReference, out var droppedFile))
            {
                droppedFiles.Add(droppedFile);
                return droppedFiles;
            }

            var downloadedFile = await TryDownloadImageAsync(imageReference);
            if (downloadedFile is not null)
            {
                droppedFiles.Add(downloadedFile);
            }
        }

        // An empty list, never null, signals that no usable image was found.
        return droppedFiles;
    }
}
