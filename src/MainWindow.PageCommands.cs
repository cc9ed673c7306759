/*
 * Runs the main window's page commands: a confirm dialog for destructive actions, decoding data
 * URLs into bitmaps, setting up the AI-provider WebView with its bridge script, and exporting or
 * generating panels through the preview WebView. The preview methods first check that CoreWebView2
 * exists, then call functions on a page-side window.panelApp object. Each export shows a save
 * picker tied to this window's handle, writes the file, and reports the outcome through
 * ShowStatus. AI WebView setup runs once, guarded by _isChatGptInitialized; later calls only show
 * the loading overlay and navigate again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using MangaPanelGeneratorWin.Models;

namespace MangaPanelGeneratorWin;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the user picks the destructive primary button. Because Close is the
    /// default button, pressing Enter cancels instead of confirming.
    /// </summary>
    private async Task<bool> ConfirmDestructiveActionAsync(string titleKey, string bodyKey)
    {
        ContentDialog contentDialog = new ContentDialog();
        // A ContentDialog in a WinUI desktop window needs a XamlRoot, or ShowAsync fails.
        contentDialog.XamlRoot = ContentRoot.XamlRoot;
        contentDialog.Title = GetString(titleKey);
        contentDialog.Content = GetString(bodyKey);
        contentDialog.PrimaryButtonText = GetString("DestructiveConfirmButton");
        contentDialog.CloseButtonText = GetString("CancelButton");
        contentDialog.DefaultButton = ContentDialogButton.Close;
        ContentDialogResult result = await contentDialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Returns null when the data URL cannot be decoded, so callers must handle a null bitmap.
    /// </summary>
    private static async Task<BitmapImage> CreateBitmapFromDataUrlAsync(string dataUrl)
    {
        if (!TryDecodeDataUrlBytes(dataUrl, out byte[] bytes))
        {
            return null;
        }
        BitmapImage bitmapImage = new BitmapImage();
        using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
        {
            await stream.WriteAsync(bytes.AsBuffer());
            // Rewinds after the write. Without it, SetSourceAsync would read from the end of the
            // stream and get no image data.
            stream.Seek(0);
            await bitmapImage.SetSourceAsync(stream);
        }
        return bitmapImage;
    }

    private async Task EnsureChatGptInitializedAsync(bool primeAfterNavigation)
    {
        if (_isChatGptInitialized)
        {
            // On repeat calls the overlay comes back only while _isChatGptReady is false, so a
            // provider that is already ready navigates without it.
            if (!_isChatGptReady)
            {
                ChatGptLoadingOverlay.Visibility = Visibility.Visible;
                ChatGptProgressRing.IsActive = true;
            }
            await NavigateToCurrentAiProviderAsync(primeAfterNavigation);
            return;
        }
        ChatGptLoadingOverlay.Visibility = Visibility.Visible;
        ChatGptProgressRing.IsActive = true;
        await ChatGptWebView.EnsureCoreWebView2Async();
        // If no core was created, _isChatGptInitialized stays false, so the next call tries the
        // whole setup again.
        if (ChatGptWebView.CoreWebView2 == null)
        {
            ShowStatus(GetString("StatusChatGptLoadFailed"), InfoBarSeverity.Error);
            return;
        }
        ChatGptWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        ChatGptWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        // The message handler and the bridge script are registered before the flag is set and
        // before the first navigation. This lets the script run on the first loaded document and
        // keeps the handler from being added twice.
        ChatGptWebView.CoreWebView2.WebMessageReceived += ChatGptWebView_WebMessageReceived;
        await ChatGptWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildChatGptBridgeScript());
        _isChatGptInitialized = true;
        await NavigateToCurrentAiProviderAsync(primeAfterNavigation);
    }

    /// <summary>
    /// Does nothing at all when the preview is not ready, so scripts sent before then are dropped.
    /// </summary>
    private async Task ExecutePreviewScriptAsync(string script)
    {
        if (!_isPreviewReady || PreviewWebView.CoreWebView2 == null)
        {
            return;
        }
        await PreviewWebView.CoreWebView2.ExecuteScriptAsync(script);
    }

    private async Task SavePdfAsync()
    {
        if (PreviewWebView.CoreWebView2 == null)
        {
            ShowStatus(GetString("StatusPreviewNotReady"), InfoBarSeverity.Warning);
            return;
        }
        FileSavePicker fileSavePicker = new FileSavePicker();
        fileSavePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        // The resource string receives DateTime.Now as argument 0, so its format text decides how
        // the timestamp appears in the file name.
        fileSavePicker.SuggestedFileName = string.Format(CultureInfo.CurrentCulture, GetString("PdfSuggestedFileName"), DateTime.Now);
        fileSavePicker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
        // Desktop apps must bind the picker to a window handle before showing it.
        InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
        StorageFile file = await fileSavePicker.PickSaveFileAsync();
        // A null file means the user cancelled, and nothing is reported.
        if (file == null)
        {
            return;
        }
        try
        {
            CoreWebView2PrintSettings coreWebView2PrintSettings = PreviewWebView.CoreWebView2.Environment.CreatePrintSettings();
            coreWebView2PrintSettings.Orientation = CoreWebView2PrintOrientation.Portrait;
            coreWebView2PrintSettings.ShouldPrintBackgrounds = true;
            coreWebView2PrintSettings.ShouldPrintHeaderAndFooter = false;
            // Writes the PDF straight to the chosen path. A false result shows the same failure
            // status as an exception.
            bool result = await PreviewWebView.CoreWebView2.PrintToPdfAsync(file.Path, coreWebView2PrintSettings);
            ShowStatus(result ? string.Format(CultureInfo.CurrentCulture, GetString("StatusPdfSaved"), file.Name) : GetString("StatusPdfSaveFailed"), result ? InfoBarSeverity.Success : InfoBarSeverity.Error);
        }
        catch (Exception)
        {
            ShowStatus(GetString("StatusPdfSaveFailed"), InfoBarSeverity.Error);
        }
    }

    private async Task SaveRasterAsync(string format)
    {
        if (PreviewWebView.CoreWebView2 == null)
        {
            ShowStatus(GetString("StatusPreviewNotReady"), InfoBarSeverity.Warning);
            return;
        }
        // Any format other than "png" (any case) is saved as JPEG. For example, "PNG" gives .png,
        // while "jpeg" or "webp" gives .jpg. The unchanged format string is still passed to
        // exportImage.
        bool isPng = string.Equals(format, "png", StringComparison.OrdinalIgnoreCase);
        string extension = isPng ? ".png" : ".jpg";
        FileSavePicker fileSavePicker = new FileSavePicker();
        fileSavePicker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
        fileSavePicker.SuggestedFileName = string.Format(CultureInfo.CurrentCulture, GetString(isPng ? "PngSuggestedFileName" : "JpegSuggestedFileName"), DateTime.Now);
        fileSavePicker.FileTypeChoices.Add(isPng ? "PNG" : "JPEG", new List<string> { extension });
        InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
        StorageFile file = await fileSavePicker.PickSaveFileAsync();
        if (file == null)
        {
            return;
        }
        try
        {
            // Serializing the format makes it a quoted JavaScript string literal.
            // ExecuteScriptAsync returns the script result JSON-encoded, so the data URL comes
            // back quoted and is deserialized into a plain string.
            string json = await PreviewWebView.CoreWebView2.ExecuteScriptAsync("window.panelApp.exportImage(" + JsonSerializer.Serialize(format) + ")");
            byte[] bytes = DecodeRasterDataUrl(JsonSerializer.Deserialize<string>(json));
            await FileIO.WriteBytesAsync(file, bytes);
            ShowStatus(string.Format(CultureInfo.CurrentCulture, GetString("StatusRasterSaved"), file.Name), InfoBarSeverity.Success);
        }
        catch (Exception)
        {
            ShowStatus(GetString("StatusRasterSaveFailed"), InfoBarSeverity.Error);
        }
    }

    private async Task GeneratePanelsAsync(PanelGenerationSettings settings)
    {
        // Returns silently when mutation is not allowed or the preview is not ready. Only the
        // _canGenerate case below gets a warning.
        if (!EnsureDocumentMutationAllowed() || !_isPreviewReady || PreviewWebView.CoreWebView2 == null)
        {
            return;
        }
        if (!_canGenerate)
        {
            ShowStatus(GetString("StatusClearPageBeforeGenerate"), InfoBarSeverity.Warning);
            return;
        }
        // Null settings means the values are read from the input controls. Supplied settings are
        // pushed into those controls so the UI matches what is generated.
        PanelGenerationSettings panelGenerationSettings = settings ?? CreateSettingsFromInputs();
        if (settings != null)
        {
            ApplySettings(panelGenerationSettings);
        }
        // The serialized settings are placed directly into the script as a JavaScript object
        // literal argument.
        string settingsJson = JsonSerializer.Serialize(panelGenerationSettings, _jsonSerializerOptions);
        await PreviewWebView.CoreWebView2.ExecuteScriptAsync("window.panelApp.generate(" + settingsJson + ");");
    }
}
