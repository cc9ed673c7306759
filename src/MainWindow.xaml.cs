using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace MangaPanelGeneratorWin;

public sealed partial class MainWindow : Window
{
    private sealed record HostDroppedFile(string Name, string ContentType, string DataUrl);

    private sealed partial record HostDropMessage
    {
        public IReadOnlyList<HostDroppedFile> Files { get; init; }
    }

    /// <summary>
    /// Text fields bind OneTime, so later changes to them don't show; PreviewImage binds OneWay so
    /// a preview assigned afterwards still appears.
    /// </summary>
    private const string BubblePresetItemTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <Border>
                <StackPanel>
                    <TextBlock Text="{Binding Name, Mode=OneTime}" />
                    <TextBlock Text="{Binding Description, Mode=OneTime}" />
                    <TextBlock Text="{Binding Family, Mode=OneTime}" />
                    <Image Source="{Binding PreviewImage, Mode=OneWay}" />
                </StackPanel>
            </Border>
        </DataTemplate>
        """;

    private void BindPresetLists(ItemsControl chatDrawerAssetList, ItemsControl bubblePresetList)
    {
        chatDrawerAssetList.ItemsSource = ChatDrawerAssets;
        bubblePresetList.ItemsSource = BubblePresets;
        // XamlReader.Load needs the default presentation xmlns declared on the root, as the
        // template string does.
        bubblePresetList.ItemTemplate = (DataTemplate)XamlReader.Load(BubblePresetItemTemplateXaml);
    }
}
