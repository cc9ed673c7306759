/*
 * Hosts the main window's two WebView2 panes: a local preview page served from the app's Web
 * folder, and a remote chat page. It also bridges messages from the preview page's script to
 * native code. CoreWebView2_WebMessageReceived matches each incoming JSON message by substring. It
 * then either updates a shared flag (_isDragReady, _canGenerate, _isPreviewReady) or queues async
 * work on the dispatcher: loading balloon previews, exporting a panel, or opening the
 * image-generation dialog. The generation path sends status text and intermediate images back into
 * the preview page and ends by posting the finished PNG to the panel as if it had been dropped
 * there.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using MangaPanelGeneratorWin.Models;
using MangaPanelGeneratorWin.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using UIColor = Windows.UI.Color;
using WinRT.Interop;

namespace MangaPanelGeneratorWin;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows a prompt dialog for one panel and, if the user confirms, generates an image of width
    /// by height, then places it into that panel. Two flags guard against reentry:
    /// _isAnimaDialogOpen covers the time the dialog is visible, and _isAnimaGenerationRunning
    /// covers generation itself. The finally block clears the second flag on every path after it is
    /// set.
    /// </summary>
    private async Task ShowGenerateAnimaDialogAsync(int pageId, int panelId, int width, int height)
    {
        // Only one dialog may be open at a time: a request that arrives while the prompt dialog is
        // still open (a double click on the panel's button) is dropped.
        if (_isAnimaDialogOpen)
        {
            return;
        }

        // Only one generation may run at a time.
        if (_isAnimaGenerationRunning)
        {
            // A request arriving during generation only produces this warning; the prompt dialog
            // is not shown.
            ShowStatus(GetString("StatusAnimaAlreadyRunning"), InfoBarSeverity.Warning);
            return;
        }

        // MaxLength limits each prompt to 8,000 characters.
        var positivePromptBox = new TextBox
        {
            AcceptsReturn = true,
            Height = 150,
            MaxLength = 8_000,
            PlaceholderText = GetString("AnimaPositivePromptPlaceholder"),
            TextWrapping = TextWrapping.Wrap,
        };
        // The automation name repeats the visible label text for screen readers, because the label
        // TextBlock above the box is not linked to it.
        AutomationProperties.SetName(positivePromptBox, GetString("AnimaPositivePromptLabel"));

        // The negative prompt starts with a localized default, so the user can confirm without
        // typing one.
        var negativePromptBox = new TextBox
        {
            AcceptsReturn = true,
            Height = 100,
            MaxLength = 8_000,
            Text = GetString("AnimaNegativePromptDefault"),
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetName(negativePromptBox, GetString("AnimaNegativePromptLabel"));

        var content = new StackPanel { MaxWidth = 620, Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = GetString("AnimaPositivePromptLabel"),
        });
        content.Children.Add(positivePromptBox);
        content.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
            Text = GetString("AnimaNegativePromptLabel"),
        });
        content.Children.Add(negativePromptBox);
        content.Children.Add(new TextBlock
        {
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
            Text = GetString("AnimaFixedSettingsText"),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Foreground = Application.Current.Resources["TextFillColorSecondaryBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
            Text = GetString("AnimaLicenseText"),
            TextWrapping = TextWrapping.Wrap,
        });

        // A ContentDialog in a desktop WinUI window needs XamlRoot set to the window's content
        // root before ShowAsync can display it.
        var dialog = new ContentDialog
        {
            XamlRoot = ContentRoot.XamlRoot,
            Title = GetString("GenerateAnimaDialogTitle"),
            Content = content,
            PrimaryButtonText = GetString("AnimaGenerateButton"),
            CloseButtonText = GetString("CancelButton"),
            DefaultButton = ContentDialogButton.Primary,
        };

        // The flag brackets only the awaited ShowAsync, so it is already cleared when the prompt
        // is validated below.
        _isAnimaDialogOpen = true;
        var dialogResult = await dialog.ShowAsync();
        _isAnimaDialogOpen = false;
        if (dialogResult != ContentDialogResult.Primary)
        {
            return;
        }

        // A whitespace-only positive prompt is rejected after the dialog has closed, so the user
        // must reopen the dialog to try again.
        if (string.IsNullOrWhiteSpace(positivePromptBox.Text))
        {
            ShowStatus(GetString("StatusAnimaPromptRequired"), InfoBarSeverity.Warning);
            return;
        }

        // Set before any awaited work, so a second request arriving during generation takes the
        // warning branch near the top.
        _isAnimaGenerationRunning = true;
        UpdateAnimaUi(true, GetString("GenerateAnimaDialogTitle"));

        // Both progress callbacks re-enqueue onto the window's DispatcherQueue, so status and
        // preview updates touch UI and the WebView on its thread regardless of which thread the
        // service reports from.
        var statusProgress = new Progress<string>(message =>
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
                ShowStatus(message, InfoBarSeverity.Informational)));
        // Posted with null bytes and true before generation starts; the finally block posts null
        // and false. The page therefore sees a start and an end for this panel even when
        // generation fails.
        PostAnimaPreview(pageId, panelId, null, true);
        // Each intermediate image the service reports is forwarded as raw bytes to the same page
        // and panel.
        var imageProgress = new Progress<byte[]>(bytes =>
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
                PostAnimaPreview(pageId, panelId, bytes, false)));

        try
        {
            // The window-lifetime token is the only cancellation source passed in. The catch
            // filter below treats a cancellation as quiet only when that token has fired.
            var pngBytes = await _animaInferenceService.GenerateAsync(
                positivePromptBox.Text,
                negativePromptBox.Text,
                width,
                height,
                statusProgress,
                imageProgress,
                _animaLifetimeCancellation.Token);

            // If the preview WebView has no core by the time the PNG arrives, the result is
            // dropped without a message; the finally block still resets the UI.
            if (PreviewWebView.CoreWebView2 is null)
            {
                return;
            }

            // The name follows anima-yyyyMMdd-HHmmss.png in local time, and the bytes travel as a
            // base64 data URL, so the page receives the result in the same shape as a dropped
            // file.
            var droppedFile = new HostDroppedFile(
                $"anima-{DateTime.Now:yyyyMMdd-HHmmss}.png",
                "image/png",
                "data:image/png;base64," + Convert.ToBase64String(pngBytes));

            // An empty balloon list is passed, so no automatic balloons accompany the generated
            // image.
            await PostAnimaResultAndWaitAsync(
                pageId,
                panelId,
                droppedFile,
                Array.Empty<HostAutomaticBalloon>(),
                _animaLifetimeCancellation.Token);
            ShowStatus(GetString("StatusAnimaComplete"), InfoBarSeverity.Success);
        }
        catch (OperationCanceledException) when (_animaLifetimeCancellation.IsCancellationRequested)
        {
            // The application is closing; no additional message is useful.
        }
        catch (Exception exception)
        {
            // Any other failure, including a cancellation while the window is not closing, becomes
            // an error status built from the localized template and a brief message.
            ShowStatus(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    GetString("StatusAnimaFailed"),
                    GetBriefErrorMessage(exception)),
                InfoBarSeverity.Error);
        }
        finally
        {
            PostAnimaPreview(pageId, panelId, null, false);
            _isAnimaGenerationRunning = false;
            UpdateAnimaUi(false, string.Empty);
        }
    }

    /// <summary>
    /// Creates the preview core, maps the virtual host to the Web folder beside the executable, and
    /// turns off browser features. It subscribes to web messages before setting Source, so messages
    /// from the first page load are not missed. Load completion is handled in
    /// PreviewWebView_NavigationCompleted.
    /// </summary>
    private async Task InitializePreviewAsync()
    {
        await PreviewWebView.EnsureCoreWebView2Async();

        if (PreviewWebView.CoreWebView2 is null)
        {
            ShowStatus(GetString("StatusPreviewFailed"), InfoBarSeverity.Error);
            return;
        }

        var webRootPath = Path.Combine(AppContext.BaseDirectory, "Web");
        // With DenyCors, the page loads its own files over https from this host name, and pages
        // from other origins cannot fetch them cross-origin.
        PreviewWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            PreviewHostName,
            webRootPath,
            CoreWebView2HostResourceAccessKind.DenyCors);
        // Accelerator keys, context menus, dev tools, status bar and zoom are turned off so the
        // page behaves like part of the app's UI.
        PreviewWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        PreviewWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        PreviewWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        PreviewWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        PreviewWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
        PreviewWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
        PreviewWebView.Source = new Uri($"https://{PreviewHostName}/index.html");
    }

    /// <summary>
    /// The overlay and ring are hidden whether or not navigation succeeded. On success the handler
    /// marks the preview ready, calls the page's notifyPageState, then loads balloon previews.
    /// </summary>
    private async void PreviewWebView_NavigationCompleted(
        WebView2 sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        PreviewProgressRing.IsActive = false;
        PreviewLoadingOverlay.Visibility = Visibility.Collapsed;

        if (!args.IsSuccess)
        {
            ShowStatus(GetString("StatusPreviewFailed"), InfoBarSeverity.Error);
            return;
        }

        // The preview-ready message also sets this flag and also loads balloon previews, so the
        // previews can be loaded twice per page load.
        _isPreviewReady = true;
        await PreviewWebView.CoreWebView2.ExecuteScriptAsync("window.panelApp.notifyPageState();");
        if (!await LoadBubblePreviewImagesAsync())
        {
            ShowStatus("The manga balloon previews could not be rendered.", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Follows the same pattern as the preview setup but maps no local folder and keeps default
    /// context menus. Handlers for new windows, navigation, permissions and process failure are
    /// attached before navigation starts.
    /// </summary>
    private async Task InitializeChatGptAsync()
    {
        await ChatGptWebView.EnsureCoreWebView2Async();

        if (ChatGptWebView.CoreWebView2 is null)
        {
            ShowStatus(GetString("StatusChatGptFailed"), InfoBarSeverity.Error);
            return;
        }

        ChatGptWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        ChatGptWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        ChatGptWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        ChatGptWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
        ChatGptWebView.CoreWebView2.NewWindowRequested += ChatGptWebView_NewWindowRequested;
        ChatGptWebView.CoreWebView2.NavigationStarting += ChatGptWebView_NavigationStarting;
        ChatGptWebView.CoreWebView2.NavigationCompleted += ChatGptWebView_NavigationCompleted;
        ChatGptWebView.CoreWebView2.PermissionRequested += ChatGptWebView_PermissionRequested;
        ChatGptWebView.CoreWebView2.ProcessFailed += ChatGptWebView_ProcessFailed;

        ChatGptWebView.Source = new Uri(OpenAiChatGptUrl);
    }

    /// <summary>
    /// On failure the overlay is hidden here. On success it is left for RevealChatGptReadyAsync
    /// after a 750 ms pause.
    /// </summary>
    private async void ChatGptWebView_NavigationCompleted(
        WebView2 sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        if (!args.IsSuccess)
        {
            ChatGptLoadingOverlay.Visibility = Visibility.Collapsed;
            ChatGptProgressRing.IsActive = false;
            ShowStatus(GetString("StatusChatGptFailed"), InfoBarSeverity.Error);
            return;
        }

        _isChatGptReady = true;
        // Reset on every completed chat navigation, so the drag bridge must report ready again for
        // each new page.
        _isDragReady = false;
        await Task.Delay(750);
        await RevealChatGptReadyAsync();
    }

    /// <summary>
    /// Routes by substring search on the raw JSON, and branches are checked in order. A message
    /// whose text matches several keywords therefore goes to the first matching branch, and each
    /// branch deserializes into its own type only after that. Any exception is recorded and shown
    /// as an error status.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(
        CoreWebView2 sender,
        CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // WebMessageAsJson is the message's JSON text, so the checks below match keywords in
            // keys and string values alike.
            var message = args.WebMessageAsJson;
            // Drop errors are only traced; they change no state.
            if (message.Contains("host-drop-error", StringComparison.Ordinal))
            {
                TraceDragBridge("received host-drop-error message");
                var dropError = JsonSerializer.Deserialize<HostDropErrorMessage>(message, _jsonSerializerOptions);
                if (!string.IsNullOrWhiteSpace(dropError?.Reason))
                {
                    TraceDragBridge($"host-drop-error: {dropError.Reason}");
                }

                return;
            }

            if (message.Contains("drag-state", StringComparison.Ordinal))
            {
                TraceDragBridge($"received {message}");
                var dragStateMessage = JsonSerializer.Deserialize<DragStateMessage>(message, _jsonSerializerOptions);
                // Only the exact state "ready" sets the flag; any other value, a missing state or
                // a null message clears it.
                _isDragReady = string.Equals(dragStateMessage?.State, "ready", StringComparison.Ordinal);
                TraceDragBridge($"drag-state normalized to {(_isDragReady ? "ready" : "not-ready")}");
            }
            else if (message.Contains("chat-readiness", StringComparison.Ordinal))
            {
                var readinessMessage = JsonSerializer.Deserialize<ChatReadinessMessage>(message, _jsonSerializerOptions);
                if (readinessMessage?.ComposerReady == true)
                {
                    // Only an explicit true marks the chat ready; false or a missing field leaves
                    // readiness unchanged.
                    MarkChatGptReady();
                }
            }
            else if (message.Contains("page-state", StringComparison.Ordinal))
            {
                // A missing field or an unparsable body leaves _canGenerate false.
                _canGenerate = JsonSerializer.Deserialize<PageStateMessage>(message, _jsonSerializerOptions)?.CanGenerate == true;
            }
            else if (message.Contains("preview-ready", StringComparison.Ordinal))
            {
                _isPreviewReady = true;
                // Image loading awaits a script call on the WebView, so it is queued to run after
                // this handler returns.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    if (!await LoadBubblePreviewImagesAsync())
                    {
                        ShowStatus("The manga balloon previews could not be rendered.", InfoBarSeverity.Warning);
                    }
                });
            }
            else if (message.Contains("chat-image-diagnostics", StringComparison.Ordinal))
            {
                var diagnostics = JsonSerializer.Deserialize<ChatDrawerImageDiagnostics>(message, _jsonSerializerOptions);
                if (diagnostics?.FirstVisible is not null)
                {
                    TraceDragBridge(
                        $"chat image diagnostics: total={diagnostics.TotalCandidates}, visible={diagnostics.VisibleCandidates}, " +
                        $"first={diagnostics.FirstVisible.TagName} at ({diagnostics.FirstVisible.X:0.0},{diagnostics.FirstVisible.Y:0.0}) " +
                        $"size {diagnostics.FirstVisible.Width:0.0}x{diagnostics.FirstVisible.Height:0.0}, src={diagnostics.FirstVisible.Src}");

                    // The automatic drop runs only when the debug flag is on.
                    if (_debugAutoDropChatImage)
                    {
                        DispatcherQueue.TryEnqueue(async () =>
                            await TryDebugAutoDropChatImageAsync(diagnostics.FirstVisible));
                    }
                }
                else
                {
                    TraceDragBridge(
                        $"chat image diagnostics: total={diagnostics?.TotalCandidates ?? 0}, visible={diagnostics?.VisibleCandidates ?? 0}");
                }
            }
            else if (message.Contains("panel-export", StringComparison.Ordinal))
            {
                var exportMessage = JsonSerializer.Deserialize<PanelExportMessage>(message, _jsonSerializerOptions);
                // Both ids must be present, or the message is ignored. The export task is not
                // awaited, so its exceptions do not reach this handler's catch.
                if (exportMessage?.PageId is { } pageId && exportMessage.PanelId is { } panelId)
                {
                    TraceDragBridge($"panel-export requested for page {pageId}, panel {panelId}");
                    _ = ExportPanelImageAsync(pageId, panelId, exportMessage.AutomaticBalloons ?? Array.Empty<HostAutomaticBalloon>());
                }
            }
            else if (message.Contains("generate-anima-request", StringComparison.Ordinal))
            {
                var request = JsonSerializer.Deserialize<AnimaGenerateRequestMessage>(message, _jsonSerializerOptions);
                // The dialog is opened with the service's default dimensions, not a size taken
                // from the message.
                if (request?.PageId is { } pageId && request.PanelId is { } panelId)
                {
                    DispatcherQueue.TryEnqueue(async () =>
                        await ShowGenerateAnimaDialogAsync(
                            pageId,
                            panelId,
                            AnimaService.DefaultWidth,
                            AnimaService.DefaultHeight));
                }
            }
        }
        catch (Exception exception)
        {
            RecordCrash("WebMessageReceived", exception);
            ShowStatus(exception.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Polls the flag 40 times at 100 ms intervals, about four seconds at most. For example, if the
    /// flag is set 250 ms in, the check at attempt 3 (after 300 ms) returns true. After the final
    /// delay the flag is read once more, so a late readiness still counts.
    /// </summary>
    private async Task<bool> WaitForDragBridgeReadyAsync(string itemId)
    {
        TraceDragBridge($"waiting for drag bridge readiness for item {itemId}");

        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (_isDragReady)
            {
                TraceDragBridge($"drag bridge became ready after {attempt} attempts for item {itemId}");
                return true;
            }

            await Task.Delay(100);
        }

        TraceDragBridge($"drag bridge readiness timed out for item {itemId}");
        return _isDragReady;
    }

    /// <summary>
    /// Asks the page for one data-URL image per balloon preset and applies them. It returns true
    /// only when the payload count equals the preset count and every preset id has a payload that
    /// decodes. A failure partway through leaves presets that were already processed holding their
    /// new images.
    /// </summary>
    private async Task<bool> LoadBubblePreviewImagesAsync()
    {
        if (PreviewWebView.CoreWebView2 is null)
        {
            return false;
        }

        try
        {
            // ExecuteScriptAsync returns the script's result as JSON text. A null result
            // deserializes to null and becomes an empty list, which fails the count check unless
            // there are no presets.
            var json = await PreviewWebView.CoreWebView2.ExecuteScriptAsync(
                "window.panelApp.exportBubblePreviewImages();");
            var payloads = JsonSerializer.Deserialize<List<BubblePreviewPayload>>(json, _jsonSerializerOptions)
                           ?? new List<BubblePreviewPayload>();
            // Duplicate ids make ToDictionary throw, which the catch below turns into false.
            var payloadsById = payloads.ToDictionary(
                payload => payload.Id,
                StringComparer.Ordinal);

            if (payloadsById.Count != BubblePresets.Count)
            {
                return false;
            }

            foreach (var preset in BubblePresets)
            {
                if (!payloadsById.TryGetValue(preset.Id, out var payload))
                {
                    return false;
                }

                // A data URL that cannot be turned into a bitmap stops the loop and fails the
                // whole load.
                var image = await CreateBitmapFromDataUrlAsync(payload.DataUrl);
                if (image is null)
                {
                    return false;
                }

                preset.SetPreviewImage(image);
            }

            // A last check that every preset ended up with a preview image.
            return BubblePresets.All(preset => preset.PreviewImage is not null);
        }
        catch (Exception exception)
        {
            TraceDragBridge($"balloon preview render failed: {GetBriefErrorMessage(exception)}");
            return false;
        }
    }

    /// <summary>
    /// Waits 1.2 s, then scans the chat page for img, canvas, role=img, div, button and span
    /// elements. An element counts as visible when it is larger than 24 by 24 px, is not wholly
    /// above or left of the viewport, and is an image, a canvas or has a CSS background-image url.
    /// The first visible match in document order is logged the same way as the
    /// chat-image-diagnostics message.
    /// </summary>
    private async Task DiagnoseChatGptImageCandidatesAsync()
    {
        if (ChatGptWebView.CoreWebView2 is null || !_isChatGptReady)
        {
            return;
        }

        try
        {
            await Task.Delay(1200);
            const string script = """
(() => {
  const extractBackgroundImageSource = (element) => {
    if (!(element instanceof Element)) {
      return "";
    }

    try {
      const backgroundImage = window.getComputedStyle(element).backgroundImage || "";
      const match = /url\((['"]?)(.*?)\1\)/i.exec(backgroundImage);
      return match && typeof match[2] === "string" ? match[2] : "";
    } catch {
      return "";
    }
  };

  const candidates = Array.from(document.querySelectorAll("img, canvas, [role='img'], div, button, span"));
  const visible = candidates
    .map((element) => {
      const rect = element.getBoundingClientRect();
      const backgroundSource = extractBackgroundImageSource(element);
      return {
        tagName: element.tagName,
        src: element instanceof HTMLImageElement
          ? (element.currentSrc || element.src || "")
          : (element instanceof HTMLCanvasElement ? "canvas" : backgroundSource),
        width: rect.width,
        height: rect.height,
        x: rect.left,
        y: rect.top,
        visible: rect.width > 24 && rect.height > 24 && rect.bottom > 0 && rect.right > 0
          && (element instanceof HTMLImageElement || element instanceof HTMLCanvasElement || !!backgroundSource),
      };
    })
    .filter((candidate) => candidate.visible);

  return {
    totalCandidates: candidates.length,
    visibleCandidates: visible.length,
    firstVisible: visible[0] ?? null,
  };
})();
""";
            // The object literal the script returns comes back as JSON text and is read with the
            // same serializer options as web messages.
            var json = await ChatGptWebView.CoreWebView2.ExecuteScriptAsync(script);
            var diagnostics = JsonSerializer.Deserialize<ChatDrawerImageDiagnostics>(json, _jsonSerializerOptions);

            if (diagnostics?.FirstVisible is not null)
            {
                TraceDragBridge(
                    $"chat image diagnostics: total={diagnostics.TotalCandidates}, visible={diagnostics.VisibleCandidates}, " +
                    $"first={diagnostics.FirstVisible.TagName} at ({diagnostics.FirstVisible.X:0.0},{diagnostics.FirstVisible.Y:0.0}) " +
                    $"size {diagnostics.FirstVisible.Width:0.0}x{diagnostics.FirstVisible.Height:0.0}, src={diagnostics.FirstVisible.Src}");

                if (_debugAutoDropChatImage)
                {
                    // The auto-drop task is started without being awaited.
                    _ = TryDebugAutoDropChatImageAsync(diagnostics.FirstVisible);
                }
            }
            else
            {
                TraceDragBridge($"chat image diagnostics: total={diagnostics?.TotalCandidates ?? 0}, visible={diagnostics?.VisibleCandidates ?? 0}");
            }
        }
        catch
        {
            // Any failure, including a script or parse error, is reduced to this single trace
            // line.
            TraceDragBridge("chat image diagnostics failed");
        }
    }
}
