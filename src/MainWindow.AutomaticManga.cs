/*
 * Builds a manga automatically inside the main window. It plans pages from a concept, has the
 * preview page's script lay out a document, generates every panel image one at a time, then
 * letters each panel with dialogue balloons and saves the pages. All work with the two embedded
 * web views goes through ExecuteScriptAsync, with arguments passed as JSON made with the shared
 * serializer options. The busy flags are set before the first await and cleared in a finally
 * block, so the mutation UI is always restored. The AI drawer view is rescaled to its width and
 * has its bridge script reinjected after each successful navigation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using MangaPanelGeneratorWin.Models;

namespace MangaPanelGeneratorWin
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Quietly does nothing unless document changes are allowed and the preview view is ready.
        /// The side is run through JsonSerializer so it reaches the script as a quoted, escaped
        /// string literal, while the settings arrive as an object literal.
        /// </summary>
        private async Task AddPageAsync(string side)
        {
            if (!EnsureDocumentMutationAllowed() || !_isPreviewReady || PreviewWebView.CoreWebView2 is null)
            {
                return;
            }

            string settingsJson = JsonSerializer.Serialize(CreateSettingsFromInputs(), _jsonSerializerOptions);
            await PreviewWebView.CoreWebView2.ExecuteScriptAsync($"window.panelApp.addPage({JsonSerializer.Serialize(side)}, {settingsJson});");
        }

        /// <summary>
        /// Derives a zoom from the drawer's current width. For example, width 772 with
        /// ReferenceWidth 1000 gives (772 + 28) / 1000 = 0.8, clamped to the provider's range, and
        /// a width of 100 / 0.8 = 125%. The page then lays out wider and is scaled back down to
        /// fit. Before layout, when the width is 0, the maximum zoom is used.
        /// </summary>
        private async Task ApplyCurrentAiZoomAsync(AiProviderDefinition provider)
        {
            if (ChatGptWebView.CoreWebView2 is null)
            {
                return;
            }

            try
            {
                double width = ChatGptWebView.ActualWidth;
                double zoom = provider.MaxZoomFactor;
                if (width > 0d)
                {
                    zoom = Math.Clamp((width + 28d) / provider.ReferenceWidth, provider.MinZoomFactor, provider.MaxZoomFactor);
                }

                // Invariant culture keeps a dot as the decimal separator inside the script, and
                // "0.###" keeps at most three decimals.
                string zoomText = zoom.ToString("0.###", CultureInfo.InvariantCulture);
                string widthText = (100d / zoom).ToString("0.###", CultureInfo.InvariantCulture) + "%";
                // Applies the same styles to html and, if present, body, and hides horizontal
                // overflow. The returned object is not used.
                await ChatGptWebView.CoreWebView2.ExecuteScriptAsync($$"""
                    (() => {
                      const zoom = "{{zoomText}}";
                      const width = "{{widthText}}";
                      document.documentElement.style.zoom = zoom;
                      document.documentElement.style.width = width;
                      document.documentElement.style.minWidth = width;
                      document.documentElement.style.transformOrigin = "top left";
                      document.documentElement.style.overflowX = "hidden";
                      if (document.body) {
                        document.body.style.zoom = zoom;
                        document.body.style.width = width;
                        document.body.style.minWidth = width;
                        document.body.style.transformOrigin = "top left";
                        document.body.style.overflowX = "hidden";
                      }
                      return { zoom, width };
                    })();
                    """);
            }
            catch (Exception)
            {
                // A script failure is only traced, so the drawer keeps working unscaled.
                TraceDragBridge("could not apply zoom to " + provider.DisplayName);
            }
        }

        /// <summary>
        /// Click handler for the full automatic run. Pass one generates and places every panel
        /// image. Pass two, after model release, locates speakers and places balloons. The run then
        /// saves.
        /// </summary>
        private async void AutomaticGenerateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isAutomaticGenerationRunning)
            {
                return;
            }

            string concept = AutomaticConceptBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(concept))
            {
                AutomaticStatusText.Text = GetString("StatusAutomaticConceptRequired");
                return;
            }

            // Falls back to "shounen" when nothing is selected or the item's tag is not a string.
            string preset = (AutomaticPresetBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "shounen";
            // Rounds half away from zero, then clamps to 1–12. For example, 4.5 becomes 5 and 0.2
            // becomes 1.
            int pageCount = (int)Math.Clamp(Math.Round(AutomaticPageCountBox.Value, MidpointRounding.AwayFromZero), 1d, 12d);
            // Set before any await, so a second click during the run returns at the guard above.
            _isAutomaticGenerationRunning = true;
            UpdateDocumentMutationUi();
            SetAutomaticSetupBusy(true, GetString("StatusAutomaticPlanning"));

            try
            {
                try
                {
                    MangaPlan plan = await _mangaPlanner.PlanAsync(concept, preset, pageCount, _animaLifetimeCancellation.Token);
                    // Checked after the awaited planning step, immediately before the preview is
                    // first scripted.
                    if (!_isPreviewReady || PreviewWebView.CoreWebView2 is null)
                    {
                        throw new InvalidOperationException(GetString("StatusPreviewNotReady"));
                    }

                    AutomaticStatusText.Text = string.Format(CultureInfo.CurrentCulture, GetString("StatusAutomaticBuilding"), plan.Pages.Count);
                    var basePreset = GetAutomaticPresetSettings(plan.Preset);
                    string pagesJson = JsonSerializer.Serialize(
                        plan.Pages.Select((page, index) => CreateAutomaticPageSettings(basePreset, page, index)).ToArray(),
                        _jsonSerializerOptions);
                    // The script's return value comes back as JSON. The indexing below relies on
                    // the parsed targets lining up with the plan's page and panel order.
                    string targetsJson = await PreviewWebView.CoreWebView2.ExecuteScriptAsync("window.panelApp.createAutomaticDocument(" + pagesJson + ");");
                    IReadOnlyList<AutomaticPageTarget> targets = ParseAutomaticTargets(targetsJson, plan);
                    StartScreenOverlay.Visibility = Visibility.Collapsed;
                    ShowStatus(string.Format(CultureInfo.CurrentCulture, GetString("StatusAutomaticBuilding"), plan.Pages.Count), InfoBarSeverity.Informational);
                    _isAnimaGenerationRunning = true;

                    // Used for the "n of total" progress text and to size the job list.
                    int totalPanels = plan.Pages.Sum(page => page.Panels.Count);
                    int completedPanels = 0;
                    var anchorJobs = new List<AutomaticBalloonAnchorJob>(totalPanels);
                    for (int pageIndex = 0; pageIndex < plan.Pages.Count; pageIndex++)
                    {
                        MangaPagePlan pagePlan = plan.Pages[pageIndex];
                        AutomaticPageTarget targetPage = targets[pageIndex];
                        for (int panelIndex = 0; panelIndex < pagePlan.Panels.Count; panelIndex++)
                        {
                            MangaPanelPlan panelPlan = pagePlan.Panels[panelIndex];
                            var targetPanel = targetPage.Panels[panelIndex];
                            // Computed per iteration so the progress closure below keeps this
                            // panel's number.
                            int panelNumber = completedPanels + 1;
                            string panelProgress = string.Format(CultureInfo.CurrentCulture, GetString("StatusAutomaticPanelProgress"), panelNumber, totalPanels);
                            UpdateAnimaUi(true, panelProgress);

                            // Progress callbacks are marshalled to the UI thread. The flag check
                            // stops late messages from overwriting the UI after the run has ended.
                            var progress = new Progress<string>(message =>
                            {
                                DispatcherQueue.TryEnqueue(() =>
                                {
                                    if (_isAnimaGenerationRunning)
                                    {
                                        UpdateAnimaUi(true, string.Format(CultureInfo.CurrentCulture, GetString("StatusAutomaticPanelProgress"), panelNumber, totalPanels) + " " + message);
                                    }
                                });
                            });
                            // The plan-wide style prompt prefixes each panel prompt. Blank
                            // negatives are skipped, and terms against text and balloons are
                            // always added, because lettering is added separately later.
                            string positivePrompt = plan.StylePrompt + ", " + panelPlan.PositivePrompt;
                            string negativePrompt = string.Join(", ", new[]
                            {
                                plan.NegativePrompt,
                                panelPlan.NegativePrompt,
                                "text, letters, lettering, speech balloons, watermark, logo"
                            }.Where(value => !string.IsNullOrWhiteSpace(value)));
                            // Turns the panel's preview state on before generation. The finally
                            // block below turns it off even when generation fails.
                            PostAnimaPreview(targetPage.PageId, targetPanel.PanelId, null, true);
                            var previewProgress = new Progress<byte[]>(imageBytes => PostAnimaPreview(targetPage.PageId, targetPanel.PanelId, imageBytes, true));

                            byte[] panelPng;
                            try
                            {
                                // The image is requested at the target panel's own width and
                                // height.
                                panelPng = await _animaInferenceService.GenerateAsync(
                                    positivePrompt,
                                    negativePrompt,
                                    targetPanel.Width,
                                    targetPanel.Height,
                                    progress,
                                    previewProgress,
                                    _animaLifetimeCancellation.Token);
                                // The name is the sanitized title plus two-digit page and panel
                                // numbers, such as "-p01-03.png" for page 1, panel 3. The content
                                // is sent as a base64 PNG data URL.
                                var panelFile = new HostDroppedFile(
                                    $"{SanitizeFileName(plan.Title)}-p{pageIndex + 1:00}-{panelIndex + 1:00}.png",
                                    "image/png",
                                    "data:image/png;base64," + Convert.ToBase64String(panelPng));
                                // Waits until the preview has taken the image. No balloons are
                                // sent yet.
                                await PostAnimaResultAndWaitAsync(targetPage.PageId, targetPanel.PanelId, panelFile, Array.Empty<HostAutomaticBalloon>(), _animaLifetimeCancellation.Token);
                            }
                            finally
                            {
                                PostAnimaPreview(targetPage.PageId, targetPanel.PanelId, null, false);
                            }

                            // Keeps the PNG bytes and the balloons for the lettering pass.
                            anchorJobs.Add(new AutomaticBalloonAnchorJob(targetPage.PageId, targetPanel.PanelId, panelPng, panelPlan.Balloons));
                            completedPanels++;
                        }
                    }

                    // Models are released before lettering. Any failure other than cancellation is
                    // only traced.
                    try
                    {
                        await _animaInferenceService.ReleaseCachedModelsAsync(_animaLifetimeCancellation.Token);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        TraceDragBridge("ANIMA model release skipped: " + GetBriefErrorMessage(exception));
                    }

                    int letteredPanels = 0;
                    foreach (AutomaticBalloonAnchorJob job in anchorJobs)
                    {
                        letteredPanels++;
                        UpdateAnimaUi(true, $"Locating speaker mouths and lettering panel {letteredPanels}/{anchorJobs.Count}...");

                        IReadOnlyList<MangaBalloonAnchor> anchors;
                        try
                        {
                            // If the locator fails, the panel falls back to no anchors.
                            // Cancellation still propagates and ends the run.
                            anchors = await _mangaPlanner.LocateBalloonAnchorsAsync(job.PanelPng, plan.Cast, job.Balloons, _animaLifetimeCancellation.Token);
                        }
                        catch (Exception exception) when (exception is not OperationCanceledException)
                        {
                            TraceDragBridge($"mouth locator fallback for page {job.PageId}, panel {job.PanelId}: {GetBriefErrorMessage(exception)}");
                            anchors = Array.Empty<MangaBalloonAnchor>();
                        }

                        // ToDictionary throws on a duplicate Index, and that error reaches the
                        // general catch below.
                        Dictionary<int, MangaBalloonAnchor> anchorByIndex = anchors.ToDictionary(anchor => anchor.Index);
                        string balloonsJson = JsonSerializer.Serialize(
                            job.Balloons.Select((balloon, index) => CreateAutomaticBalloon(balloon, index, anchorByIndex)).ToArray(),
                            _jsonSerializerOptions);
                        string placedJson = await PreviewWebView.CoreWebView2.ExecuteScriptAsync($"window.panelApp.addAutomaticBalloonsToPanel({job.PageId}, {job.PanelId}, {balloonsJson});");
                        // The script returns JSON true or false. False aborts the remaining panels
                        // and the save through the general catch.
                        if (!JsonSerializer.Deserialize<bool>(placedJson))
                        {
                            throw new InvalidOperationException("Automatic dialogue could not be placed into its target panel.");
                        }
                    }

                    // Saving happens only after every panel has been lettered.
                    string savedPath = await SaveAutomaticPagesAsync(plan.Title, plan.Pages.Count, _animaLifetimeCancellation.Token);
                    string completeMessage = string.Format(CultureInfo.CurrentCulture, GetString("StatusAutomaticComplete"), plan.Title, savedPath);
                    AutomaticStatusText.Text = completeMessage;
                    ShowStatus(completeMessage, InfoBarSeverity.Success);
                }
                catch (OperationCanceledException) when (_animaLifetimeCancellation.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    string failedMessage = string.Format(CultureInfo.CurrentCulture, GetString("StatusAutomaticFailed"), GetBriefErrorMessage(exception));
                    AutomaticStatusText.Text = failedMessage;
                    ShowStatus(failedMessage, InfoBarSeverity.Error);
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike. The busy reset reuses whatever
                // status text was last shown.
                _isAnimaGenerationRunning = false;
                _isAutomaticGenerationRunning = false;
                UpdateDocumentMutationUi();
                SetAutomaticSetupBusy(false, AutomaticStatusText.Text);
                UpdateAnimaUi(false, string.Empty);
            }
        }

        /// <summary>
        /// Handles navigation in the AI drawer. Readiness follows the navigation result, and the
        /// provider UI is refreshed before any early return.
        /// </summary>
        private async void ChatGptWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            ChatGptProgressRing.IsActive = false;
            ChatGptLoadingOverlay.Visibility = Visibility.Collapsed;
            _isChatGptReady = args.IsSuccess;
            AiProviderDefinition provider = GetCurrentAiProviderDefinition();
            UpdateAiProviderUi();
            if (!args.IsSuccess)
            {
                ShowStatus(provider.DisplayName + " could not be loaded in the drawer.", InfoBarSeverity.Error);
                return;
            }

            // A newly loaded document does not keep the previous inline styles or script state, so
            // both the zoom and the bridge script are applied again.
            await ApplyCurrentAiZoomAsync(provider);
            if (ChatGptWebView.CoreWebView2 is not null)
            {
                try
                {
                    await ChatGptWebView.CoreWebView2.ExecuteScriptAsync(BuildChatGptBridgeScript());
                }
                catch
                {
                    // A failed reinjection is only traced, and the handler continues.
                    TraceDragBridge("chat bridge reinjection failed after navigation");
                }
            }

            UpdateChatDrawerAssetState("Generate in " + provider.DisplayName + ", then drag from here.");
            // Fire-and-forget refreshes. Their tasks are discarded, so this handler does not wait
            // on them.
            _ = DiagnoseChatGptImageCandidatesAsync();
            _ = RefreshChatDrawerAssetsAsync();
        }
    }
}
