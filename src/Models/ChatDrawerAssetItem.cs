using Microsoft.UI.Xaml.Media.Imaging;

namespace MangaPanelGeneratorWin.Models;

/// <summary>An image read from the chat page, shown in the drawer's asset list to be dragged.</summary>
public sealed class ChatDrawerAssetItem
{
    public ChatDrawerAssetItem(string id, string name, string contentType, string dataUrl, BitmapImage image)
    {
        Id = id;
        Name = name;
        ContentType = contentType;
        DataUrl = dataUrl;
        Image = image;
    }

    public string Id { get; }
    public string Name { get; }
    public string ContentType { get; }
    public string DataUrl { get; }
    public BitmapImage Image { get; }
}
