using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Promotion;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using static MelsaRa.AppBuster.WinApp.Properties.Resources;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// Promotion dialog with a single call to action that downloads the installer,
    /// verifying its Authenticode signature before executing it.
    /// </summary>
    public partial class ShutUp10PromotionDialog : Window
    {
        private UpgradeDownloadService? _downloadService;
        private MsiInstallationService? _msiService;
        private CancellationTokenSource? _cts;
        private bool _isDownloading = false;

        public ShutUp10PromotionDialog() {
            InitializeComponent();
            WindowEx.CenterWindow(this);
        }

        /// <summary>
        /// Order: skip if already installed, resolve the link, download, verify the signature, then
        /// install or launch. Errors reset the dialog for a retry. The finally block disposes the
        /// service and token on every path.
        /// </summary>
        private async void GetPremiumButton_Click(object sender, RoutedEventArgs e) {
            if (_isDownloading) {
                return;
            }

            // Disabled before the first await, because _isDownloading is only set after resolving.
            // Without this a second click could start a parallel run. ResetDownloadUI re-enables
            // it.
            GetPremiumButton.IsEnabled = false;

            // Already installed: never download (or install) a second copy.
            MsiInstallationService.InstalledProduct? Installed = MsiInstallationService.DetectInstalledProduct();
            if (Installed is not null) {
                ShowAlreadyInstalled(Installed);

                DialogResult = true;
                Close();
                return;
            }

            _downloadService = new UpgradeDownloadService(SharedGlobals.ShutUp10PromotionStagingPath);
            _cts = new CancellationTokenSource();

            try {
                string UpgradeUri = SharedGlobals.GetShutUp10PremiumURI();

                // Resolve what the landing page actually serves.
                UpgradeResolveResult ResolveResult = await _downloadService.ResolveUpgradeUriAsync(UpgradeUri, _cts.Token);

                // Not a downloadable installer at all - fall back to the website.
                if (ResolveResult.IsBinaryDownload == false) {
                    // Nothing is downloaded on this path; the dialog closes once the browser is
                    // opened.
                    Browser.OpenURI(ResolveResult.ResolvedUri.ToString());

                    DialogResult = true;
                    Close();
                    return;
                }

                // Switch the dialog to its progress view.
                _isDownloading = true;
                // Both panels share grid row 3, so exactly one is shown at a time.
                DownloadProgressPanel.Visibility = Visibility.Visible;
                ClosePanel.Visibility = Visibility.Collapsed;
                DownloadStatusText.Text = ShutUp10Promo_DownloadStarting;

                IProgress<(long bytesReceived, long totalBytes)> Progress = new Progress<(long bytesReceived, long totalBytes)>(p => {
                    if (p.totalBytes > 0) {
                        // Multiplying before dividing keeps whole percents. Example: 524288 of
                        // 2097152 bytes gives 52428800 / 2097152 = 25.
                        int Percent = (int)((p.bytesReceived * 100) / p.totalBytes);
                        DownloadProgressBar.Value = Percent;
                        DownloadStatusText.Text = string.Format(ShutUp10Promo_DownloadProgress, Percent, FormatBytes(p.bytesReceived), FormatBytes(p.totalBytes));
                    }
                    else {
                        // Unknown size - show byte counter only
                        DownloadStatusText.Text = string.Format(ShutUp10Promo_DownloadProgressNoTotal, FormatBytes(p.bytesReceived));
                    }
                });

                string FilePath = await _downloadService.DownloadAsync(ResolveResult, Progress, _cts.Token);

                // Verify the installer's Authenticode signature before launching it
                DownloadStatusText.Text = ShutUp10Promo_VerifyingSignature;
                // Verification runs off the UI thread. The await resumes on the UI thread, so the
                // controls can be updated afterwards.
                bool IsValidSignature = await Task.Run(() => _downloadService.VerifySignature(FilePath));

                if (IsValidSignature == false) {
                    // The rejected file is removed before the message, and nothing runs.
                    _downloadService.Cleanup();
                    MessageBoxEx.Show(ShutUp10Promo_Error_InvalidSignature,
                                      SharedGlobals.ProductNameLong,
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Error);

                    ResetDownloadUI();
                    return;
                }

                // In-process installation needs both a real MSI and an elevated process. Every
                // other case is handed to the download service.
                if (ResolveResult.IsMsi && UnelevatedProcessLauncher.IsCurrentProcessElevated()) {
                    // We're elevated and the download is a real MSI: install now, in-process.
                    // Afterwards the freshly installed instance is started in the user's own desktop session.
                    await RunMsiInstallationAsync(FilePath, ResolveResult);
                }
                else {
                    // Otherwise the download service launches the installer.
                    _downloadService.LaunchInstaller(FilePath, ResolveResult.IsMsi);

                    DialogResult = true;
                    Close();
                }
            }
            catch (OperationCanceledException) {
                // Cancel button: back out, nothing runs.
                _downloadService?.Cleanup();
                // Cancel can arrive during the download or the MSI run. _msiService is null unless
                // installation has started.
                _msiService?.CancelInstallation();
                ResetDownloadUI();
            }
            catch (UntrustedDomainException) {
                MessageBoxEx.Show(ShutUp10Promo_Error_InvalidDomain,
                                  SharedGlobals.ProductNameLong,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);

                ResetDownloadUI();
            }
            catch (Exception ex) {
                Log?.Error("Downloading the O&O ShutUp10 Premium installer failed: {0}", ex.Message);

                _downloadService?.Cleanup();
                MessageBoxEx.Show(ShutUp10Promo_Error_DownloadFailed,
                                  SharedGlobals.ProductNameLong,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);

                ResetDownloadUI();
            }
            finally {
                // Clearing the fields lets a retry click build a fresh service and token.
                _downloadService?.Dispose();
                _downloadService = null;
                _msiService = null;
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Runs the just-downloaded MSI in the already-elevated process, tracks the msiexec run via MsiInstallationService
        /// (progress + cancel), verifies the Authenticode signature of the freshly installed exe before handing control over, then starts it in the user's own desktop session.
        /// </summary>
        private async Task RunMsiInstallationAsync(string msiFilePath, UpgradeResolveResult resolveResult) {

            // The staged installer may be gone - download and verify it again.
            if (File.Exists(msiFilePath) == false) {
                // Reuses the current service and token. Null means the new file failed
                // verification and the UI is already reset.
                string? ReFilePath = await ReDownloadAndVerifyAsync(resolveResult);

                if (string.IsNullOrEmpty(ReFilePath)) {
                    return;
                }

                msiFilePath = ReFilePath;
            }

            _msiService = new MsiInstallationService();
            DownloadProgressBar.Value = 0;
            DownloadStatusText.Text = ShutUp10Promo_InstallingStarting;

            IProgress<MsiInstallProgress> Progress = new Progress<MsiInstallProgress>(p => {
                DownloadProgressBar.Value = p.PercentComplete;
                DownloadStatusText.Text = string.Format(ShutUp10Promo_InstallingProgress, p.PercentComplete, GetStageDescription(p.PercentComplete));
            });

            // _cts is non-null here, because this method only runs inside the click handler's try,
            // before the finally clears it.
            MsiInstallResult InstallResult = await _msiService.InstallAsync(msiFilePath, Progress, _cts!.Token);

            if (InstallResult.Success == false) {
                Log?.Error("O&O ShutUp10 Premium MSI installation failed. msiexec exit code: {0}. Verbose log: {1}",
                           InstallResult.ExitCode, InstallResult.LogFilePath ?? "(none)");

                // The product may be present already.
                MsiInstallationService.InstalledProduct? AlreadyInstalled = MsiInstallationService.DetectInstalledProduct();

                // A failed msiexec run still ends the promotion when the product is detected
                // afterwards.
                if (AlreadyInstalled is not null) {
                    _downloadService?.Cleanup();
                    ShowAlreadyInstalled(AlreadyInstalled);

                    DialogResult = true;
                    Close();
                    return;
                }

                MessageBoxEx.Show(string.Format(ShutUp10Promo_Error_InstallFailed, msiFilePath),
                                  SharedGlobals.ProductNameLong,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);

                ResetDownloadUI();
                return;
            }

            Log?.Info("O&O ShutUp10 Premium MSI installation succeeded (exit code {0}{1}).",
                      InstallResult.ExitCode, InstallResult.RebootRequired ? ", reboot required" : string.Empty);

            // Deleted here only after success. On failure the staged file is not removed in this
            // method.
            _downloadService?.Cleanup();        // staged installer no longer needed

            // Locate the installed exe.
            DownloadStatusText.Text = ShutUp10Promo_VerifyingInstallation;
            string? InstalledExe = await Task.Run(MsiInstallationService.DetectInstalledExePath);

            if (string.IsNullOrEmpty(InstalledExe)) {
                // msiexec reported success but the payload exe cannot be found -> report failure rather than launching nothing.
                MessageBoxEx.Show(ShutUp10Promo_Error_InstallNotFound,
                                  SharedGlobals.ProductNameLong,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);

                ResetDownloadUI();
                return;
            }

            // Trust the exe just installed from a verified MSI as little as a freshly downloaded one: Verify its Authenticode signature
            DownloadStatusText.Text = ShutUp10Promo_VerifyingSignature;
            // A separate verifier with no staging path is used, since the download service's
            // staged files are already cleaned up. The using disposes it after the check.
            bool IsValidSignature = await Task.Run(() => {
                using UpgradeDownloadService Verifier = new UpgradeDownloadService(null);
                return Verifier.VerifySignature(InstalledExe);
            });

            if (IsValidSignature == false) {
                MessageBoxEx.Show(ShutUp10Promo_Error_InvalidSignature,
                                  SharedGlobals.ProductNameLong,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);

                ResetDownloadUI();
                return;
            }

            // Started as the desktop user so it does not inherit this process's elevation. If that
            // fails, it falls back to a shell start in the current, possibly elevated, context.
            if (UnelevatedProcessLauncher.LaunchAsDesktopUser(InstalledExe, string.Empty) == false) {
                // Fall back to starting it in the current context.
                Log?.Info("Launching '{0}' as the desktop user failed - starting it in the current context.", InstalledExe);

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = InstalledExe,
                    UseShellExecute = true,
                });
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Downloads and verifies the installer again when the staged file is missing.
        /// </summary>
        private async Task<string?> ReDownloadAndVerifyAsync(UpgradeResolveResult resolveResult) {
            // Returns null when called outside a running click handler, where the service and
            // token exist.
            if (_downloadService == null || _cts == null) {
                return null;
            }

            DownloadProgressBar.Value = 0;
            DownloadStatusText.Text = ShutUp10Promo_DownloadStarting;

            // Only the bar moves; the text keeps the starting message during the re-download.
            IProgress<(long bytesReceived, long totalBytes)> Progress =  new Progress<(long bytesReceived, long totalBytes)>(p => {
                if (p.totalBytes > 0) {
                    DownloadProgressBar.Value = (int)((p.bytesReceived * 100) / p.totalBytes);
                }
            });

            string FilePath = await _downloadService.DownloadAsync(resolveResult, Progress, _cts.Token);

            DownloadStatusText.Text = ShutUp10Promo_VerifyingSignature;
            bool IsValidSignature = await Task.Run(() => _downloadService.VerifySignature(FilePath));

            if (IsValidSignature == false) {
                _downloadService.Cleanup();
                MessageBoxEx.Show(ShutUp10Promo_Error_InvalidSignature,
                                  SharedGlobals.ProductNameLong,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);

                ResetDownloadUI();
                return null;
            }

            return FilePath;
        }

        /// <summary>
        /// Tells the user that the product is already installed.
        /// </summary>
        private static void ShowAlreadyInstalled(MsiInstallationService.InstalledProduct Installed) {
            Log?.Info("O&O ShutUp10 Premium promotion: '{0}' is already installed{1} - skipping download and installation.",
                     Installed.Description,
                     string.IsNullOrWhiteSpace(Installed.InstallLocation) ? string.Empty : $" in '{Installed.InstallLocation}'");

            MessageBoxEx.Show(string.Format(ShutUp10Promo_AlreadyInstalled, Installed.Description),
                              SharedGlobals.ProductNameLong,
                              MessageBoxButton.OK,
                              MessageBoxImage.Information);
        }

        /// <summary>
        /// Maps a percentage to an expected short stage text (localized).
        /// MSI has no granular event-level phases - this is an estimate of what is happening behind the scenes.
        /// </summary>
        private static string GetStageDescription(int percent) {
            // 0–19 preparing, 20–49 installing, 50–79 configuring, 80 and above finalizing.
            // Example: 50 shows the configuring text.
            return percent switch {
                < 20 => ShutUp10Promo_Stage_Preparing,
                < 50 => ShutUp10Promo_Stage_Installing,
                < 80 => ShutUp10Promo_Stage_Configuring,
                _    => ShutUp10Promo_Stage_Finalizing
            };
        }

        private void CancelDownloadButton_Click(object sender, RoutedEventArgs e) {
            // Makes the pending await throw OperationCanceledException, which the click handler
            // handles. Does nothing when no run is active.
            _cts?.Cancel();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns the dialog to its initial state so the button can be used again.
        /// </summary>
        private void ResetDownloadUI() {
            _isDownloading = false;

            DownloadProgressPanel.Visibility = Visibility.Collapsed;
            ClosePanel.Visibility = Visibility.Visible;
            DownloadProgressBar.Value = 0;
            DownloadStatusText.Text = string.Empty;

            GetPremiumButton.IsEnabled = true;
        }

        /// <summary>
        /// Base 1024 with one decimal in the current culture. Example: 1536 gives "1.5 KB", 3145728
        /// gives "3.0 MB". Larger sizes stay in MB.
        /// </summary>
        private static string FormatBytes(long bytes) {
            if (bytes < 1024) { return $"{bytes} B"; }
            if (bytes < (1024 * 1024)) { return $"{bytes / 1024.0:F1} KB"; }

            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
