/*
 * Holds the descriptive strings of one speech-bubble preset and a preview bitmap. Only the preview
 * raises PropertyChanged, so bound UI refreshes when an image is attached after the item is
 * created.
 */
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace MangaPanelGeneratorWin.Models;

public sealed class BubblePresetItem : INotifyPropertyChanged
{
    private BitmapImage? _previewImage;

    /// <summary>
    /// These auto-properties raise no change notification, so editing them after binding will not
    /// update the UI.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public BitmapImage? PreviewImage
    {
        get => _previewImage;
        private set
        {
            // The check compares references, so assigning the same BitmapImage instance again
            // raises no event, while a new instance with identical content still does.
            if (ReferenceEquals(_previewImage, value))
            {
                return;
            }

            _previewImage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewImage)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public BubblePresetItem()
    {
    }

    public BubblePresetItem(string id, string name, string family, string description)
    {
        Id = id;
        Name = name;
        Family = family;
        Description = description;
    }

    /// <summary>
    /// This is the only way to set the preview from outside, since the setter is private, and its
    /// parameter is non-nullable.
    /// </summary>
    public void SetPreviewImage(BitmapImage previewImage)
    {
        PreviewImage = previewImage;
    }
}
