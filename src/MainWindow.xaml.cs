/*
 * Hosts two WebViews side by side: a page-layout preview driven through window.panelApp scripts,
 * and a drawer that loads an AI chat site, with images and speech-balloon presets passed between
 * them and the native lists. Drops on the preview are read from the drag data, turned into base64
 * data URLs and posted to the page as one host-drop JSON message. A bridge script run in the chat
 * page reports when its prompt box exists and turns a posted host-drag-item into a File dropped or
 * pasted there. A three-second timer reads the chat page's large images into the drawer list. Two
 * busy flags, for automatic and ANIMA generation, disable the page buttons and block drops and
 * clearing while either runs. Closing the window stops the timer, cancels the lifetime token and
 * disposes both services.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using MangaPanelGeneratorWin.Models;
using MangaPanelGeneratorWin.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace MangaPanelGeneratorWin;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One image as it crosses the web-message boundary: the whole content travels inside DataUrl
    /// as base64, so neither WebView needs file access to read it.
    /// </summary>
    private sealed record HostDroppedFile(string Name, string ContentType, string DataUrl);

    /// <summary>
    /// Posted to the preview after a native drop; with web serializer defaults its fields arrive as
    /// type, files, x, y and presetId. PreviewDropTarget_Drop fills either Files or PresetId, never
    /// both, and X and Y are relative to the preview WebView.
    /// </summary>
    private sealed record HostDropMessage
    {
        /// <summary>
        /// Empty rather than null when a preset is dropped, as the drop handler passes a new list
        /// in that case.
        /// </summary>
        public IReadOnlyList<HostDroppedFile> Files { get; init; }
        public string Type { get; init; } = "host-drop";
        public double X { get; init; }
        public double Y { get; init; }
        public string PresetId { get; init; }
    }

    /// <summary>
    /// The JSON that follows the "mpg-bubble:" text prefix when a preset is dragged out of the
    /// list.
    /// </summary>
    private sealed record BubblePresetDragPayload(string Type, string Id);

    private sealed record BubblePreviewPayload(string Id, string DataUrl);

    private sealed record PageStateMessage(bool CanGenerate);

    private const string PreviewHostName = "mangapanelgenerator.local";
    /// <summary>
    /// One client shared by every download; after 30 seconds a request ends with
    /// TaskCanceledException, which TryDownloadImageAsync catches.
    /// </summary>
    private static readonly HttpClient DownloadClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// In the user's temp folder; RecordCrash only appends to it, so entries build up across runs.
    /// </summary>
    private static readonly string CrashLogPath = Path.Combine(Path.GetTempPath(), "MangaPanelGeneratorWin-crash.log");

    /// <summary>Ids as in OllamaMangaPlanner.BubblePresetIds and the page's presets.</summary>
    private static readonly (string Id, string Name, string Family, string Description)[] BubblePresetDefinitions =
    {
        ("speech-oval", "Oval", "Speech", "Plain oval speech balloon"),
        ("speech-round", "Round", "Speech", "Round balloon for short lines"),
        ("speech-soft-box", "Soft box", "Speech", "Box with soft corners"),
        ("speech-cloud", "Cloud", "Speech", "Fluffy balloon for gentle talk"),
        ("speech-double", "Double", "Speech", "Doubled outline for echoing voices"),
        ("speech-whisper", "Whisper", "Speech", "Dashed outline for whispers"),
        ("speech-rect", "Rectangle", "Speech", "Square-cornered box for flat voices"),
        ("speech-long-box", "Long box", "Speech", "Wide box for long lines"),
        ("speech-parallelogram", "Parallelogram", "Speech", "Slanted box for hurried lines"),
        ("speech-hex", "Hexagon", "Speech", "Hexagon for machine or radio voices"),
        ("speech-octagon", "Octagon", "Speech", "Octagon for stiff, formal voices"),
        ("thought-cloud", "Thought cloud", "Thought", "Cloud with trailing bubbles"),
        ("thought-drift", "Drifting thought", "Thought", "Dashed cloud for vague thoughts"),
        ("thought-cluster", "Thought cluster", "Thought", "Cluster of small bubbles"),
        ("scream-jagged", "Jagged", "Scream", "Jagged edge for shouting"),
        ("scream-burst", "Burst", "Scream", "Bursting spikes for screams"),
        ("scream-chaos", "Chaos", "Scream", "Irregular spikes for panic"),
        ("impact-star", "Impact star", "Impact", "Star burst for sound effects"),
        ("caption-box", "Caption box", "Caption", "Narration box without a tail"),
        ("caption-angled", "Angled caption", "Caption", "Tilted narration box"),
    };

    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, which is
    /// what lets the records below line up with the scripts' lowercase message fields.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly ResourceLoader _resourceLoader = new();
    private readonly OllamaMangaPlanner _mangaPlanner;
    private readonly AnimaService _animaInferenceService;
    /// <summary>
    /// Cancelled once, in the Closed handler, before the two services are disposed.
    /// </summary>
    private readonly CancellationTokenSource _animaLifetimeCancellation = new();
    /// <summary>
    /// Read once at construction; any value other than exactly "1" leaves the debug auto-drop off.
    /// </summary>
    private readonly bool _debugAutoDropChatImage = Environment.GetEnvironmentVariable("MPG_DEBUG_AUTO_DROP_CHAT_IMAGE") == "1";
    /// <summary>
    /// Checked before dropping onto or exporting from the preview; both paths return early while it
    /// is false.
    /// </summary>
    private bool _isPreviewReady;
    private bool _isChatGptInitialized;
    /// <summary>
    /// Set by MarkChatGptReady; cleared when the drawer navigates to another host or its browser
    /// process fails.
    /// </summary>
    private bool _isChatGptReady;
    /// <summary>
    /// Cleared by every chat navigation start, even on the same host, so a stale bridge is never
    /// treated as listening.
    /// </summary>
    private bool _isDragReady;
    /// <summary>
    /// This flag and the next are the only inputs of EnsureDocumentMutationAllowed and
    /// UpdateDocumentMutationUi.
    /// </summary>
    private bool _isAutomaticGenerationRunning;
    private bool _isAnimaGenerationRunning;
    private bool _isAnimaDialogOpen;
    private bool _canGenerate;
    /// <summary>
    /// Guards RefreshChatDrawerAssetsAsync against running twice at once, as the timer and
    /// RevealChatGptReadyAsync can both call it while an earlier call is still awaiting.
    /// </summary>
    private bool _isRefreshingChatAssets;
    /// <summary>
    /// The source list of the last refresh, compared in order so an unchanged chat page causes no
    /// rebuild.
    /// </summary>
    private List<string> _chatAssetSources = new();

    /// <summary>
    /// Filled once in the constructor from BubblePresetDefinitions, keeping that order: eleven
    /// speech, three thought, three scream, one impact and two caption presets.
    /// </summary>
    public ObservableCollection<BubblePresetItem> BubblePresets { get; } = new();

    /// <summary>
    /// Rebuilt by RefreshChatDrawerAssetsAsync; each item's Id is the image source string it was
    /// loaded from.
    /// </summary>
    public ObservableCollection<ChatDrawerAssetItem> ChatDrawerAssets { get; } = new();

    public MainWindow()
    {
        // Must run first: every named control used below exists only after it.
        InitializeComponent();
        _mangaPlanner = new OllamaMangaPlanner();
        _animaInferenceService = new AnimaService();
        foreach (var preset in BubblePresetDefinitions)
        {
            BubblePresets.Add(new BubblePresetItem(preset.Id, preset.Name, preset.Family, preset.Description));
        }

        BindPresetLists(chatDrawerAssetList, bubblePresetList);
        // The box lists DisplayName in AiProviders order, so a selected index doubles as an index
        // into that array.
        AiProviderBox.ItemsSource = AiProviders.Select(provider => provider.DisplayName).ToList();
        AiProviderBox.SelectedIndex = 0;
        // Writing defaults into every box means CreateSettingsFromInputs later meets NaN only
        // where the user has cleared a box.
        ApplySettings(new PanelGenerationSettings());
        // Chat sites add images without navigating, so the open drawer looks for new ones now and then.
        var chatAssetTimer = DispatcherQueue.CreateTimer();
        // Each tick calls the refresh only while the drawer shows; the refresh's own guards make a
        // tick that overlaps a running refresh do nothing.
        chatAssetTimer.Interval = TimeSpan.FromSeconds(3);
        chatAssetTimer.Tick += async (_, _) =>
        {
            if (ChatDrawer.Visibility == Visibility.Visible)
            {
                await RefreshChatDrawerAssetsAsync();
            }
        };
        chatAssetTimer.Start();
        // The timer stops first so no tick starts during teardown, and the token is cancelled
        // before the services it serves are disposed.
        Closed += (_, _) =>
        {
            chatAssetTimer.Stop();
            _animaLifetimeCancellation.Cancel();
            _mangaPlanner.Dispose();
            _animaInferenceService.Dispose();
        };
        // Neither call is awaited, so the window appears while both WebViews load; their readiness
        // is tracked by the flags above.
        _ = InitializePreviewAsync();
        _ = InitializeChatGptAsync();
    }

    private string GetString(string key) => _resourceLoader.GetString(key);

    private void ShowStatus(string message, InfoBarSeverity severity)
    {
        StatusInfoBar.Message = message;
        StatusInfoBar.Severity = severity;
        StatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Takes the innermost exception and keeps only its first line, trimmed: a base message
    /// "Connection refused\n   at ..." becomes "Connection refused".
    /// </summary>
    private static string GetBriefErrorMessage(Exception exception) =>
        exception.GetBaseException().Message.Split('\n', 2)[0].Trim();

    /// <summary>
    /// Debug.WriteLine is compiled only into debug builds, so these traces vanish from release
    /// builds.
    /// </summary>
    private static void TraceDragBridge(string message) => Debug.WriteLine("[drag-bridge] " + message);

    /// <summary>
    /// Appends a millisecond timestamp, the place name and the full exception text, then a blank
    /// line; an IOException while writing is dropped so logging cannot throw out of the catch
    /// blocks that call it.
    /// </summary>
    private static void RecordCrash(string where, Exception exception)
    {
        try
        {
            File.AppendAllText(CrashLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {where} failed{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Builds settings from the boxes, falling back to the type's defaults per field; integer
    /// fields are cut by the cast, so a box showing 3.7 panels gives 3.
    /// </summary>
    private PanelGenerationSettings CreateSettingsFromInputs()
    {
        var defaults = new PanelGenerationSettings();
        // A NumberBox reports NaN when emptied, which is the only case that takes the fallback.
        static double Read(NumberBox box, double fallback) => double.IsNaN(box.Value) ? fallback : box.Value;
        return new PanelGenerationSettings
        {
            NoOfPanels = (int)Read(NoOfPanelsBox, defaults.NoOfPanels),
            Dynamic = (int)Read(DynamicBox, defaults.Dynamic),
            Vanishing = (int)Read(VanishingBox, defaults.Vanishing),
            VerticalRatio = (int)Read(VerticalRatioBox, defaults.VerticalRatio),
            GoldenRatio = (int)Read(GoldenRatioBox, defaults.GoldenRatio),
            Bordering = (int)Read(BorderingBox, defaults.Bordering),
            PageWidth = Read(PageWidthBox, defaults.PageWidth),
            PageHeight = Read(PageHeightBox, defaults.PageHeight),
            InnerWidth = Read(InnerWidthBox, defaults.InnerWidth),
            InnerHeight = Read(InnerHeightBox, defaults.InnerHeight),
            Bleed = Read(BleedBox, defaults.Bleed),
            HorizontalMargin = Read(HorizontalMarginBox, defaults.HorizontalMargin),
            VerticalMargin = Read(VerticalMarginBox, defaults.VerticalMargin),
            ReadingOrderLeft = ReadingOrderLeftSwitch.IsOn,
            IsLeftPage = IsLeftPageSwitch.IsOn,
        };
    }

    /// <summary>
    /// The inverse of CreateSettingsFromInputs: every field it reads is written back to its control
    /// here.
    /// </summary>
    private void ApplySettings(PanelGenerationSettings settings)
    {
        NoOfPanelsBox.Value = settings.NoOfPanels;
        DynamicBox.Value = settings.Dynamic;
        VanishingBox.Value = settings.Vanishing;
        VerticalRatioBox.Value = settings.VerticalRatio;
        GoldenRatioBox.Value = settings.GoldenRatio;
        BorderingBox.Value = settings.Bordering;
        PageWidthBox.Value = settings.PageWidth;
        PageHeightBox.Value = settings.PageHeight;
        InnerWidthBox.Value = settings.InnerWidth;
        InnerHeightBox.Value = settings.InnerHeight;
        BleedBox.Value = settings.Bleed;
        HorizontalMarginBox.Value = settings.HorizontalMargin;
        VerticalMarginBox.Value = settings.VerticalMargin;
        ReadingOrderLeftSwitch.IsOn = settings.ReadingOrderLeft;
        IsLeftPageSwitch.IsOn = settings.IsLeftPage;
    }

    /// <summary>
    /// The gate document-changing handlers check first; when either generation runs it shows the
    /// busy warning and returns false, so callers simply stop.
    /// </summary>
    private bool EnsureDocumentMutationAllowed()
    {
        if (_isAutomaticGenerationRunning || _isAnimaGenerationRunning)
        {
            ShowStatus(GetString("StatusDocumentBusy"), InfoBarSeverity.Warning);
            return false;
        }

        return true;
    }

    private void UpdateDocumentMutationUi()
    {
        // Idle only when neither automatic nor ANIMA generation runs; the four page buttons follow
        // this one value together.
        bool idle = !_isAutomaticGenerationRunning && !_isAnimaGenerationRunning;
        GenerateButton.IsEnabled = idle;
        AddLeftPageButton.IsEnabled = idle;
        AddRightPageButton.IsEnabled = idle;
        ClearPageButton.IsEnabled = idle;
    }

    private void StartBlankButton_Click(object sender, RoutedEventArgs e) => StartScreenOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The async void handlers are the UI entry points; each only awaits its task-returning worker.
    /// </summary>
    private async void GenerateButton_Click(object sender, RoutedEventArgs e) => await GeneratePanelsAsync(null);

    private async void AddLeftPageButton_Click(object sender, RoutedEventArgs e) => await AddPageAsync("left");

    private async void AddRightPageButton_Click(object sender, RoutedEventArgs e) => await AddPageAsync("right");

    private async void ClearPageButton_Click(object sender, RoutedEventArgs e)
    {
        // The busy check comes first, and && stops there, so no confirmation dialog appears while
        // generation runs.
        if (EnsureDocumentMutationAllowed() && await ConfirmDestructiveActionAsync("ClearPageDialogTitle", "ClearPageDialogBody"))
        {
            await ExecutePreviewScriptAsync("window.panelApp.clearPage();");
        }
    }

    private async void SavePdfButton_Click(object sender, RoutedEventArgs e) => await SavePdfAsync();

    private async void SavePngButton_Click(object sender, RoutedEventArgs e) => await SaveRasterAsync("png");

    private async void SaveJpegButton_Click(object sender, RoutedEventArgs e) => await SaveRasterAsync("jpeg");

    private void BubblePresetList_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only a preset can start this drag; anything else cancels it.
        if (e.Items.FirstOrDefault() is not BubblePresetItem preset)
        {
            e.Cancel = true;
            return;
        }

        e.Data.RequestedOperation = DataPackageOperation.Copy;
        // The text reads, for example, mpg-bubble:{"type":"bubble-preset","id":"speech-oval"};
        // TryGetBubblePresetDragPayloadAsync reads it back at the drop.
        e.Data.SetText("mpg-bubble:" + JsonSerializer.Serialize(new BubblePresetDragPayload("bubble-preset", preset.Id), _jsonSerializerOptions));
        // Raising the native drop target over the preview makes the drop land in this window
        // rather than in the WebView.
        PreviewDropTarget.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The drop target covers the preview only while something is dragged over it, an item of the
    /// window's own lists or anything from outside the window; the rest of the time the WebView takes
    /// the mouse.
    /// </summary>
    private void DragList_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args) => PreviewDropTarget.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Drags from outside the window raise the target the same way list drags do.
    /// </summary>
    private void PreviewArea_DragEnter(object sender, DragEventArgs e) => PreviewDropTarget.Visibility = Visibility.Visible;

    private void PreviewDropTarget_DragLeave(object sender, DragEventArgs e) => PreviewDropTarget.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Without an accepted operation the drop is refused; every drag is accepted as Copy here and
    /// its content is checked only at the drop.
    /// </summary>
    private void PreviewDropTarget_DragOver(object sender, DragEventArgs e) => e.AcceptedOperation = DataPackageOperation.Copy;

    private async void PreviewDropTarget_Drop(object sender, DragEventArgs e)
    {
        // The deferral keeps the drag data readable across the awaits below; finally completes it
        // on every path.
        var deferral = e.GetDeferral();
        try
        {
            // Hidden before any check, so the WebView takes the mouse again even when the drop is
            // rejected.
            PreviewDropTarget.Visibility = Visibility.Collapsed;
            if (!EnsureDocumentMutationAllowed() || !_isPreviewReady || PreviewWebView.CoreWebView2 is null)
            {
                return;
            }

            // The point is relative to the preview WebView, which is the coordinate space of the x
            // and y the page receives.
            var point = e.GetPosition(PreviewWebView);
            BubblePresetDragPayload bubble = await TryGetBubblePresetDragPayloadAsync(e.DataView);
            // A bubble preset wins: the drag data is searched for files only when no preset
            // payload was found.
            List<HostDroppedFile> files = bubble is null ? await TryGetNativeDroppedFilesAsync(e.DataView) : new List<HostDroppedFile>();
            if (bubble is null && files.Count == 0)
            {
                ShowStatus(GetString("StatusDropNoImage"), InfoBarSeverity.Warning);
                return;
            }

            var message = new HostDropMessage { X = point.X, Y = point.Y, Files = files, PresetId = bubble?.Id };
            // One message carries the whole drop; the page decides which panel the point falls in.
            PreviewWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, _jsonSerializerOptions));
        }
        catch (Exception exception)
        {
            RecordCrash("Drop", exception);
            ShowStatus(GetBriefErrorMessage(exception), InfoBarSeverity.Error);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private static string GetImageContentType(StorageFile file)
    {
        // A content type already starting with image/ is kept as it is; otherwise the extension
        // decides, case-insensitively, so "scan.JPG" gives image/jpeg and an unknown extension
        // gives application/octet-stream.
        if (file.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
        {
            return file.ContentType;
        }

        return Path.GetExtension(file.Name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Wraps raw bytes as data:&lt;type&gt;;base64,&lt;payload&gt;, the form every other step here
    /// reads back with TryDecodeDataUrlBytes.
    /// </summary>
    private static HostDroppedFile CreateDroppedFile(string name, string contentType, byte[] bytes) =>
        new(name, contentType, $"data:{contentType};base64,{Convert.ToBase64String(bytes)}");

    /// <summary>A web link, the first &lt;img src&gt; of dragged HTML, or a dragged text link.</summary>
    private static async Task<string> TryGetDroppedImageReferenceAsync(DataPackageView dataView)
    {
        // A web link is tried first, then HTML, then plain text; the first format that yields a
        // reference ends the search.
        if (dataView.Contains(StandardDataFormats.WebLink))
        {
            return (await dataView.GetWebLinkAsync()).AbsoluteUri;
        }

        if (dataView.Contains(StandardDataFormats.Html))
        {
            // Takes the first img tag's quoted src only; HtmlDecode undoes entities, so
            // src="a.png?x=1&amp;y=2" becomes a.png?x=1&y=2.
            Match match = Regex.Match(await dataView.GetHtmlFormatAsync(), "<img[^>]+src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return System.Net.WebUtility.HtmlDecode(match.Groups[1].Value);
            }
        }

        if (dataView.Contains(StandardDataFormats.Text))
        {
            string text = (await dataView.GetTextAsync()).Trim();
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }

        return null;
    }

    private static bool TryCreateDroppedFileFromDataUrl(string reference, out HostDroppedFile file)
    {
        file = null;
        // Decoding first also proves there is a ";base64" header before the comma, so the
        // IndexOf(';') below always finds a semicolon.
        if (!TryDecodeDataUrlBytes(reference, out byte[] bytes))
        {
            return false;
        }

        // The type lies between the five characters of "data:" and the first semicolon:
        // "data:image/png;base64,..." gives image/png.
        string contentType = reference[5..reference.IndexOf(';')];
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // contentType[6..] drops "image/", so image/png names the file dropped-image-<time>.png.
        file = CreateDroppedFile($"dropped-image-{DateTime.Now:yyyyMMdd-HHmmss}.{contentType[6..]}", contentType, bytes);
        return true;
    }

    /// <summary>Downloads an http(s) image; null when it fails or the reply is not an image.</summary>
    private static async Task<HostDroppedFile> TryDownloadImageAsync(string reference)
    {
        // Only absolute http and https addresses are fetched; a data URL that failed to decode
        // therefore ends here as null.
        if (!Uri.TryCreate(reference, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        try
        {
            using HttpResponseMessage response = await DownloadClient.GetAsync(uri);
            // MediaType drops parameters such as charset; a reply without a content type gives an
            // empty string and is rejected.
            string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!response.IsSuccessStatusCode || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The extension follows the content type, as for data URLs, so a saved copy reads as an image.
            string name = Path.GetFileNameWithoutExtension(uri.LocalPath);
            // A path ending in /img/cat.webp served as image/png is named cat.png; a path with no
            // file name falls back to a timestamped name.
            return CreateDroppedFile($"{(string.IsNullOrWhiteSpace(name) ? $"downloaded-image-{DateTime.Now:yyyyMMdd-HHmmss}" : name)}.{contentType[6..]}", contentType, await response.Content.ReadAsByteArrayAsync());
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            TraceDragBridge($"image download failed: {GetBriefErrorMessage(exception)}");
            return null;
        }
    }

    /// <summary>A data URL decoded, anything else downloaded; null when neither gives an image.</summary>
    private static async Task<HostDroppedFile> LoadImageReferenceAsync(string reference) =>
        TryCreateDroppedFileFromDataUrl(reference, out HostDroppedFile decoded) ? decoded : await TryDownloadImageAsync(reference);

    private static bool TryDecodeDataUrlBytes(string dataUrl, out byte[] bytes)
    {
        bytes = null;
        // A null input gives -1 here and returns false without throwing.
        int comma = dataUrl?.IndexOf(',') ?? -1;
        // The header before the comma must start with data: and end with ;base64; in
        // "data:image/png;base64,iVBO..." the comma sits at index 21 and the payload starts at 22.
        if (comma < 0 || !dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            !dataUrl[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            // A payload that decodes to zero bytes counts as a failure, just like malformed
            // base64.
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The throwing form for script results: any reply that is not a non-empty base64 data URL
    /// raises InvalidOperationException.
    /// </summary>
    private static byte[] DecodeRasterDataUrl(string dataUrl) =>
        TryDecodeDataUrlBytes(dataUrl, out byte[] bytes) ? bytes : throw new InvalidOperationException("The preview returned no image.");

    // ---- automatic manga and ANIMA panels ----

    private sealed record AutomaticPanelTarget(int PanelId, int Width, int Height);

    /// <summary>
    /// One laid-out page as the preview reports it: its id and each panel's id and size, in the
    /// plan's order.
    /// </summary>
    private sealed record AutomaticPageTarget(int PageId, IReadOnlyList<AutomaticPanelTarget> Panels);

    private sealed record AutomaticBalloonAnchorJob(int PageId, int PanelId, byte[] PanelPng, IReadOnlyList<MangaBalloonPlan> Balloons);

    /// <summary>
    /// AnchorX and AnchorY stay null when no anchor was found for the balloon.
    /// </summary>
    private sealed record HostAutomaticBalloon(string PresetId, string Text, string Placement, string Speaker, string SpeakerPlacement, double? AnchorX, double? AnchorY);

    private sealed record AnimaGenerateRequestMessage(int? PageId, int? PanelId);

    /// <summary>
    /// PageId and PanelId are nullable, so a message without them deserializes rather than failing.
    /// </summary>
    private sealed record PanelExportMessage(int? PageId, int? PanelId, IReadOnlyList<HostAutomaticBalloon> AutomaticBalloons);

    /// <summary>
    /// Each named preset overrides only the listed fields of the defaults; an unknown or null name
    /// gives the plain defaults.
    /// </summary>
    private static PanelGenerationSettings GetAutomaticPresetSettings(string preset) => preset switch
    {
        "shounen" => new PanelGenerationSettings { Dynamic = 8, Vanishing = 6, VerticalRatio = 6, GoldenRatio = 4, Bordering = 6 },
        "shoujo" => new PanelGenerationSettings { Dynamic = 2, Vanishing = 7, VerticalRatio = 7, GoldenRatio = 8, Bordering = 3, HorizontalMargin = 2.0, VerticalMargin = 4.0 },
        "gag" => new PanelGenerationSettings { Dynamic = 0, Vanishing = 0, VerticalRatio = 5, GoldenRatio = 0, Bordering = 6 },
        _ => new PanelGenerationSettings(),
    };

    /// <summary>
    /// The panel count comes from the page's plan; pages alternate starting on the left, so index 0
    /// is left and index 1 right, and reading order is always set to right-to-left.
    /// </summary>
    private static PanelGenerationSettings CreateAutomaticPageSettings(PanelGenerationSettings basePreset, MangaPagePlan page, int index) =>
        basePreset with { NoOfPanels = page.Panels.Count, IsLeftPage = index % 2 == 0, ReadingOrderLeft = false };

    private IReadOnlyList<AutomaticPageTarget> ParseAutomaticTargets(string targetsJson, MangaPlan plan)
    {
        // Throws when the layout does not match the plan: a plan of three pages with 4, 5 and 3
        // panels needs exactly three targets with those panel counts, and a page with null Panels
        // counts as a mismatch.
        List<AutomaticPageTarget> targets = JsonSerializer.Deserialize<List<AutomaticPageTarget>>(targetsJson, _jsonSerializerOptions);
        if (targets is null || targets.Count != plan.Pages.Count ||
            targets.Where((target, index) => target.Panels?.Count != plan.Pages[index].Panels.Count).Any())
        {
            throw new InvalidOperationException("The preview laid out other page or panel counts than the plan has.");
        }

        return targets;
    }

    private static HostAutomaticBalloon CreateAutomaticBalloon(MangaBalloonPlan balloon, int index, IReadOnlyDictionary<int, MangaBalloonAnchor> anchors)
    {
        // Anchors are keyed by the balloon's index in its panel; a missing key leaves anchor null
        // and both coordinates null.
        anchors.TryGetValue(index, out MangaBalloonAnchor anchor);
        return new HostAutomaticBalloon(balloon.PresetId, balloon.Text, balloon.Placement, balloon.Speaker, balloon.SpeakerPlacement, anchor?.X, anchor?.Y);
    }

    private static string SanitizeFileName(string name)
    {
        // Invalid file-name characters become '_', and trailing dots are removed as Windows drops
        // them from names: "Ghost: Night?" becomes "Ghost_ Night_".
        string clean = string.Concat((name ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        // Empty or blank names fall back to "manga", and longer names are cut to 80 characters.
        return string.IsNullOrWhiteSpace(clean) ? "manga" : clean[..Math.Min(clean.Length, 80)];
    }

    private async Task<string> SaveAutomaticPagesAsync(string title, int pageCount, CancellationToken cancellationToken)
    {
        // The folder under Pictures is named after the sanitized title and may already exist;
        // CreateDirectory accepts that.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Manga Panel Generator", SanitizeFileName(title));
        Directory.CreateDirectory(folder);
        for (int index = 0; index < pageCount; index++)
        {
            // Cancellation is checked once per page, so a cancel stops before the next export but
            // never in the middle of a file.
            cancellationToken.ThrowIfCancellationRequested();
            // ExecuteScriptAsync returns JSON, so the data URL arrives as a quoted string literal
            // and is deserialized before decoding.
            string json = await PreviewWebView.CoreWebView2.ExecuteScriptAsync($"window.panelApp.exportImage(\"png\", {index});");
            // Pages are written as page-01.png, page-02.png and so on; a rerun with the same title
            // overwrites those files.
            await File.WriteAllBytesAsync(Path.Combine(folder, $"page-{index + 1:00}.png"), DecodeRasterDataUrl(JsonSerializer.Deserialize<string>(json)), cancellationToken);
        }

        return folder;
    }

    /// <summary>
    /// Locks the start screen's inputs while automatic generation runs, and unlocks them with busy
    /// false.
    /// </summary>
    private void SetAutomaticSetupBusy(bool busy, string text)
    {
        AutomaticConceptBox.IsEnabled = !busy;
        AutomaticPresetBox.IsEnabled = !busy;
        AutomaticPageCountBox.IsEnabled = !busy;
        AutomaticGenerateButton.IsEnabled = !busy;
        StartBlankButton.IsEnabled = !busy;
        AutomaticProgressRing.IsActive = busy;
        AutomaticStatusText.Text = text;
    }

    /// <summary>
    /// Also refreshes the page buttons, so it should be called after _isAnimaGenerationRunning
    /// changes.
    /// </summary>
    private void UpdateAnimaUi(bool busy, string text)
    {
        AnimaProgressRing.IsActive = busy;
        AnimaStatusText.Text = text;
        UpdateDocumentMutationUi();
    }

    private void PostAnimaPreview(int pageId, int panelId, byte[] imageBytes, bool busy)
    {
        // Nothing is posted before the preview's browser exists.
        if (PreviewWebView.CoreWebView2 is null)
        {
            return;
        }

        // ComfyUI previews are JPEG or PNG; the first byte tells which.
        string dataUrl = imageBytes is { Length: > 0 }
            ? (imageBytes[0] == 0xFF ? "data:image/jpeg;base64," : "data:image/png;base64,") + Convert.ToBase64String(imageBytes)
            : null;
        PreviewWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "anima-preview", pageId, panelId, dataUrl, busy }, _jsonSerializerOptions));
    }

    private async Task PostAnimaResultAndWaitAsync(int pageId, int panelId, HostDroppedFile file, IReadOnlyList<HostAutomaticBalloon> balloons, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // File and balloons are embedded as JSON literals in the call, so no quoting of their text
        // is needed.
        string script = $"window.panelApp.placePanelImage({pageId}, {panelId}, {JsonSerializer.Serialize(file, _jsonSerializerOptions)}, {JsonSerializer.Serialize(balloons, _jsonSerializerOptions)});";
        // The token stops the wait on the script; the script's boolean reply says whether
        // placement worked.
        string placedJson = await PreviewWebView.CoreWebView2.ExecuteScriptAsync(script).AsTask(cancellationToken);
        if (!JsonSerializer.Deserialize<bool>(placedJson))
        {
            throw new InvalidOperationException("The generated image could not be placed into its panel.");
        }
    }

    // ---- the AI chat drawer ----

    private sealed record AiProviderDefinition(string Id, string DisplayName, string Url, double ReferenceWidth, double MinZoomFactor, double MaxZoomFactor);

    /// <summary>
    /// Posted by the bridge whenever the prompt box appears or disappears.
    /// </summary>
    private sealed record ChatReadinessMessage(bool ComposerReady);

    private sealed record DragStateMessage(string State);

    /// <summary>
    /// Posted by the bridge when a host item could not be put into the prompt box; Reason holds the
    /// text to show.
    /// </summary>
    private sealed record HostDropErrorMessage(string Reason);

    /// <summary>
    /// An image element found on the chat page; the debug auto-drop uses only its Src.
    /// </summary>
    private sealed record ChatDrawerImageCandidate(string TagName, string Src, double Width, double Height, double X, double Y);

    private sealed record ChatDrawerImageDiagnostics(int TotalCandidates, int VisibleCandidates, ChatDrawerImageCandidate FirstVisible);

    private const string OpenAiChatGptUrl = "https://chatgpt.com/";

    /// <summary>
    /// The order must match AiProviderBox's items, which the constructor builds from this array.
    /// </summary>
    private static readonly AiProviderDefinition[] AiProviders =
    {
        new("chatgpt", "ChatGPT", OpenAiChatGptUrl, 800d, 0.5d, 1d),
        new("gemini", "Gemini", "https://gemini.google.com/app", 900d, 0.5d, 1d),
    };

    /// <summary>
    /// The clamp maps "no selection" (-1) to the first provider and never indexes past the end.
    /// </summary>
    private AiProviderDefinition GetCurrentAiProviderDefinition() => AiProviders[Math.Clamp(AiProviderBox.SelectedIndex, 0, AiProviders.Length - 1)];

    private void UpdateAiProviderUi()
    {
        AiProviderDefinition provider = GetCurrentAiProviderDefinition();
        // The suffix stays until MarkChatGptReady runs for the current page.
        AiProviderBox.Header = _isChatGptReady ? provider.DisplayName : provider.DisplayName + " (loading...)";
    }

    private async void ChatDrawerToggle_Click(object sender, RoutedEventArgs e)
    {
        // The drawer follows the toggle; opening it starts or resumes the chat without priming.
        ChatDrawer.Visibility = ChatDrawerToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (ChatDrawer.Visibility == Visibility.Visible)
        {
            await EnsureChatGptInitializedAsync(false);
        }
    }

    /// <summary>
    /// After the initial load, changing the provider relabels the header and lets initialization
    /// navigate to the new site.
    /// </summary>
    private async void AiProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The constructor's first selection comes before the drawer is ever opened.
        if (ChatDrawer.Visibility != Visibility.Visible)
        {
            return;
        }

        UpdateAiProviderUi();
        await EnsureChatGptInitializedAsync(false);
    }

    /// <summary>
    /// Navigates when the drawer shows another site than the chosen provider; otherwise, on a loaded
    /// page, when asked to prime or while the bridge has not said it is ready, applies zoom and the
    /// bridge again.
    /// </summary>
    private async Task NavigateToCurrentAiProviderAsync(bool primeAfterNavigation)
    {
        AiProviderDefinition provider = GetCurrentAiProviderDefinition();
        // An empty Source, as before the first navigation, gives null and forces a navigation.
        Uri current = ChatGptWebView.CoreWebView2?.Source is { Length: > 0 } source ? new Uri(source) : null;
        // Only hosts are compared, so any page of the chosen site counts as already loaded.
        if (current is null || !string.Equals(current.Host, new Uri(provider.Url).Host, StringComparison.OrdinalIgnoreCase))
        {
            // Readiness is reset before navigating, so nothing uses the bridge of the page being
            // left.
            _isChatGptReady = false;
            _isDragReady = false;
            UpdateAiProviderUi();
            ChatGptLoadingOverlay.Visibility = Visibility.Visible;
            ChatGptProgressRing.IsActive = true;
            ChatGptWebView.CoreWebView2?.Navigate(provider.Url);
        }
        else if (_isChatGptReady && (primeAfterNavigation || !_isDragReady))
        {
            // The page is loaded: the bridge reports its state again, in case it spoke before
            // the drawer listened.
            await RevealChatGptReadyAsync();
        }
    }

    /// <summary>
    /// Fires for every navigation in the drawer, sign-in redirects included.
    /// </summary>
    private void ChatGptWebView_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        _isDragReady = false;
        ChatGptProgressRing.IsActive = true;
    }

    /// <summary>Pop-ups, such as a provider's sign-in, open in the drawer itself.</summary>
    private void ChatGptWebView_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Handled stops a separate window from opening; the requested page replaces the drawer's
        // current one.
        args.Handled = true;
        sender.Navigate(args.Uri);
    }

    private void ChatGptWebView_PermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        // Pasting images into the composer needs the clipboard; other permissions keep the default prompt.
        if (args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
        {
            // Only clipboard reads are granted here; other kinds are left untouched.
            args.State = CoreWebView2PermissionState.Allow;
        }
    }

    private void ChatGptWebView_ProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        // The flags are cleared at once; the UI updates are queued onto the window's dispatcher.
        _isChatGptReady = false;
        _isDragReady = false;
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateAiProviderUi();
            ShowStatus(GetString("StatusChatGptFailed"), InfoBarSeverity.Error);
        });
    }

    /// <summary>
    /// Both WebViews feed the same handler, which tells messages apart by their type.
    /// </summary>
    private void ChatGptWebView_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args) =>
        CoreWebView2_WebMessageReceived(sender, args);

    private void MarkChatGptReady()
    {
        _isChatGptReady = true;
        ChatGptLoadingOverlay.Visibility = Visibility.Collapsed;
        ChatGptProgressRing.IsActive = false;
        UpdateAiProviderUi();
    }

    /// <summary>
    /// Order matters: the drawer is marked ready first, so the final asset refresh passes its
    /// readiness check; zoom is applied before the bridge runs.
    /// </summary>
    private async Task RevealChatGptReadyAsync()
    {
        MarkChatGptReady();
        AiProviderDefinition provider = GetCurrentAiProviderDefinition();
        await ApplyCurrentAiZoomAsync(provider);
        if (ChatGptWebView.CoreWebView2 is not null)
        {
            // On a page that already has the bridge, the script only makes it report readiness and
            // drag-state again.
            await ChatGptWebView.CoreWebView2.ExecuteScriptAsync(BuildChatGptBridgeScript());
        }

        await RefreshChatDrawerAssetsAsync();
    }

    private void UpdateChatDrawerAssetState(string text) => ChatDrawerAssetStateText.Text = text;

    /// <summary>
    /// Reads the chat page's large images into the drawer's asset list, the data URLs decoded and
    /// the rest downloaded.
    /// </summary>
    private async Task RefreshChatDrawerAssetsAsync()
    {
        // Returns at once before the page is ready or while another refresh runs.
        if (ChatGptWebView.CoreWebView2 is null || !_isChatGptReady || _isRefreshingChatAssets)
        {
            return;
        }

        _isRefreshingChatAssets = true;
        try
        {
            // Keeps images at least 256 by 256 in natural size whose source is a data:image or
            // http(s) URL, drops repeats keeping the first, and returns the last twelve.
            const string script = """
(() => Array.from(document.images)
  .filter((img) => img.naturalWidth >= 256 && img.naturalHeight >= 256)
  .map((img) => img.currentSrc || img.src)
  .filter((src, index, all) => /^(data:image\/|https?:)/i.test(src) && all.indexOf(src) === index)
  .slice(-12))();
""";
            List<string> sources = JsonSerializer.Deserialize<List<string>>(await ChatGptWebView.CoreWebView2.ExecuteScriptAsync(script)) ?? new List<string>();
            // The comparison is ordered, so the same images in a new order still rebuild the list.
            if (sources.SequenceEqual(_chatAssetSources))
            {
                return;
            }

            _chatAssetSources = sources;
            // Items already loaded are reused by source, so only new sources are decoded or
            // downloaded; the script's de-duplication keeps these keys unique.
            Dictionary<string, ChatDrawerAssetItem> known = ChatDrawerAssets.ToDictionary(asset => asset.Id);
            ChatDrawerAssets.Clear();
            foreach (string source in sources)
            {
                if (known.TryGetValue(source, out ChatDrawerAssetItem loaded))
                {
                    ChatDrawerAssets.Add(loaded);
                    continue;
                }

                HostDroppedFile file = await LoadImageReferenceAsync(source);
                // A source that is neither decodable nor downloadable, or whose bitmap fails, is
                // skipped without a message.
                BitmapImage image = file is null ? null : await CreateBitmapFromDataUrlAsync(file.DataUrl);
                if (image is not null)
                {
                    ChatDrawerAssets.Add(new ChatDrawerAssetItem(source, file.Name, file.ContentType, file.DataUrl, image));
                }
            }

            UpdateChatDrawerAssetState(ChatDrawerAssets.Count == 0
                ? "No images in " + GetCurrentAiProviderDefinition().DisplayName + " yet."
                : ChatDrawerAssets.Count + " image(s): drag one onto a panel.");
        }
        catch (Exception exception)
        {
            TraceDragBridge("chat drawer assets could not be read: " + GetBriefErrorMessage(exception));
        }
        finally
        {
            // Cleared in finally so a failed refresh does not block every later tick.
            _isRefreshingChatAssets = false;
        }
    }

    private void ChatDrawerAssetList_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only items whose data URL decodes to bytes can be dragged; the bytes are decoded once
        // here and reused by the provider below.
        if (e.Items.FirstOrDefault() is not ChatDrawerAssetItem asset || !TryDecodeDataUrlBytes(asset.DataUrl, out byte[] bytes))
        {
            e.Cancel = true;
            return;
        }

        e.Data.RequestedOperation = DataPackageOperation.Copy;
        // The file is written only when the drop target asks for it.
        e.Data.SetDataProvider(StandardDataFormats.StorageItems, async request =>
        {
            // The deferral lets the file be written asynchronously before the target reads the
            // data.
            var deferral = request.GetDeferral();
            try
            {
                // The extension comes from the content type, so a name cut short by sanitizing keeps it.
                string path = Path.Combine(Path.GetTempPath(), "MangaPanelGeneratorWin", Path.ChangeExtension(SanitizeFileName(asset.Name), asset.ContentType[6..]));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await File.WriteAllBytesAsync(path, bytes);
                request.SetData(new List<IStorageItem> { await StorageFile.GetFileFromPathAsync(path) });
            }
            finally
            {
                deferral.Complete();
            }
        });
        // Raised as for bubble presets, so an asset dropped on the preview lands on the native
        // target.
        PreviewDropTarget.Visibility = Visibility.Visible;
    }

    /// <summary>Exports the panel, opens the drawer and hands the PNG to the chat's prompt box.</summary>
    private async Task ExportPanelImageAsync(int pageId, int panelId, IReadOnlyList<HostAutomaticBalloon> balloons)
    {
        try
        {
            // The export is skipped while the preview has not finished loading.
            if (!_isPreviewReady || PreviewWebView.CoreWebView2 is null)
            {
                return;
            }

            string json = await PreviewWebView.CoreWebView2.ExecuteScriptAsync(
                $"window.panelApp.exportPanelImage({pageId}, {panelId}, {JsonSerializer.Serialize(balloons, _jsonSerializerOptions)});");
            string dataUrl = JsonSerializer.Deserialize<string>(json);
            // Called only to throw early when the preview returned no image, before the drawer is
            // opened.
            DecodeRasterDataUrl(dataUrl);
            ChatDrawerToggle.IsChecked = true;
            ChatDrawer.Visibility = Visibility.Visible;
            // true asks for the bridge to be primed again even on a page that is already loaded.
            await EnsureChatGptInitializedAsync(true);
            // A fresh id per export; the bridge echoes it in any host-drop-error about this item.
            string itemId = Guid.NewGuid().ToString("N");
            // Without a listening bridge the PNG is not posted, and a warning is shown instead.
            if (!await WaitForDragBridgeReadyAsync(itemId) || ChatGptWebView.CoreWebView2 is null)
            {
                ShowStatus(GetString("StatusChatBridgeNotReady"), InfoBarSeverity.Warning);
                return;
            }

            var file = new HostDroppedFile($"panel-{pageId}-{panelId}.png", "image/png", dataUrl);
            // Handled by the bridge script's message listener, which turns the data URL back into
            // a File.
            ChatGptWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "host-drag-item", itemId, file }, _jsonSerializerOptions));
        }
        catch (Exception exception)
        {
            RecordCrash("ExportPanelImage", exception);
            ShowStatus(GetBriefErrorMessage(exception), InfoBarSeverity.Error);
        }
    }

    /// <summary>Debug aid (MPG_DEBUG_AUTO_DROP_CHAT_IMAGE=1): drops the chat's first image into the current page's first panel.</summary>
    private async Task TryDebugAutoDropChatImageAsync(ChatDrawerImageCandidate candidate)
    {
        // Nothing happens until the drag bridge is ready or when the candidate has no source.
        if (!await WaitForDragBridgeReadyAsync("debug-auto-drop") || string.IsNullOrWhiteSpace(candidate?.Src))
        {
            return;
        }

        // Data URLs are decoded and web links downloaded; an unreadable source is only traced.
        HostDroppedFile file = await LoadImageReferenceAsync(candidate.Src);
        if (file is null)
        {
            TraceDragBridge("debug auto-drop found no image at " + candidate.Src);
            return;
        }

        // The script finds the current page's first panel and returns false when the page or panel
        // is missing, instead of throwing inside the page.
        await ExecutePreviewScriptAsync(
            "(() => { const doc = window.panelApp.doc, page = doc.pages[doc.current], panel = page && page.panels[0]; " +
            $"return !!panel && window.panelApp.placePanelImage(page.id, panel.id, {JsonSerializer.Serialize(file, _jsonSerializerOptions)}, []); }})();");
    }

    /// <summary>
    /// Runs on every chat document: reports whether the prompt box exists (chat-readiness), that it
    /// listens for host items (drag-state), and puts a host-drag-item into the prompt box as a File,
    /// by a synthetic drop or, when no drop handler takes it, a paste.
    /// </summary>
    private static string BuildChatGptBridgeScript() => """
(() => {
  if (window.__mpgBridge) { window.__mpgBridge(); return; }
  const post = (message) => window.chrome && window.chrome.webview && window.chrome.webview.postMessage(message);
  const composer = () => document.querySelector("#prompt-textarea, rich-textarea [contenteditable='true'], [contenteditable='true'], textarea");
  let reported = null;
  const report = () => {
    const ready = !!composer();
    if (ready !== reported) { reported = ready; post({ type: "chat-readiness", composerReady: ready }); }
  };
  const toFile = (file) => {
    const [head, data] = String(file.dataUrl).split(",");
    const binary = atob(data), bytes = new Uint8Array(binary.length);
    for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
    return new File([bytes], file.name, { type: file.contentType || head.slice(5).split(";")[0] });
  };
  window.chrome && window.chrome.webview && window.chrome.webview.addEventListener("message", (event) => {
    const message = event.data;
    if (!message || message.type !== "host-drag-item") return;
    const target = composer();
    if (!target) { post({ type: "host-drop-error", itemId: message.itemId, reason: "The chat's prompt box was not found." }); return; }
    try {
      const transfer = new DataTransfer();
      transfer.items.add(toFile(message.file));
      target.focus();
      const send = (type) => target.dispatchEvent(new DragEvent(type, { bubbles: true, cancelable: true, dataTransfer: transfer }));
      send("dragenter");
      send("dragover");
      if (!send("drop")) return;
      const paste = new ClipboardEvent("paste", { bubbles: true, cancelable: true, clipboardData: transfer });
      if (target.dispatchEvent(paste)) post({ type: "host-drop-error", itemId: message.itemId, reason: "The prompt box took neither the drop nor the paste." });
    } catch (error) {
      post({ type: "host-drop-error", itemId: message.itemId, reason: String(error && error.message || error) });
    }
  });
  window.__mpgBridge = () => { reported = null; report(); post({ type: "drag-state", state: "ready" }); };
  setInterval(report, 1000);
  if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", window.__mpgBridge); else window.__mpgBridge();
})();
""";

    /// <summary>
    /// The xmlns is required for XamlReader.Load; the text fields bind once, while PreviewImage
    /// binds one-way.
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

    /// <summary>
    /// Both lists are bound to this window's collections; only the preset list gets its template
    /// from the XAML string.
    /// </summary>
    private void BindPresetLists(ItemsControl chatDrawerAssetList, ItemsControl bubblePresetList)
    {
        chatDrawerAssetList.ItemsSource = ChatDrawerAssets;
        bubblePresetList.ItemsSource = BubblePresets;
        bubblePresetList.ItemTemplate = (DataTemplate)XamlReader.Load(BubblePresetItemTemplateXaml);
    }
}
