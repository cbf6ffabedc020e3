using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Windows;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Support;
using System;
using System.Reflection;
using System.Windows;

using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.AppBuster.WinApp.Properties;
using App = MelsaRa.AppBuster.WinApp.App;

namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App: System.Windows.Application
    {

        /// <summary>
        /// Keyed by a GUID. It is released in OnExit, SafeShutdown and RestartApp. RestartApp
        /// releases it before launching the new process, so the restarted instance passes the
        /// first-instance check.
        /// </summary>
        private SingleInstance SingleInstance = new SingleInstance(MelsaRa.AppBuster.WinApp.Configuration.AppConfig.SingleInstanceGuid);

        public MainWindow wnd;

        public static MelsaRa.AppBuster.LibEngine.App.AppPackageList AppPackageList = new MelsaRa.AppBuster.LibEngine.App.AppPackageList();


        /// <summary>
        /// Shared start-up / execution settings for the whole process (parameters, culture, ...).
        /// </summary>
        public static StartParameters StartParameters { get; set; } = new StartParameters();
        
        AppResourceManager AppResourceManager = new AppResourceManager();

        BasicUserSettings BasicUserSettings = new BasicUserSettings();

        private static MelsaRa.Shared.Lib.Base.Logging.Log _log;

        public AppUpdater Updater { get; private set; }

        /// <summary>
        /// This always asks for elevation, whatever the current role. The language switch also goes
        /// through it.
        /// </summary>
        public void RestartAsAdmin()
        {
            ((MelsaRa.AppBuster.WinApp.App)System.Windows.Application.Current).RestartApp(true);
        }

        private void InitLanguage()
        {
            // If the settings file cannot be initialized, the hosting defaults fill the settings,
            // so Language below still has a value.
            if (!BasicUserSettings.Init(MelsaRa.AppBuster.WinApp.Configuration.AppConfig.UserSettings.GetConfigFilename()))
            {
                MelsaRa.AppBuster.WinApp.Configuration.AppConfig.Hosting.ApplyDefaults(BasicUserSettings);
            }

            // A language code given on the command line wins over the stored language setting.
            UICulture.SetCurrentCulture(!string.IsNullOrEmpty(StartParameters.LangCode)
                ? SettingsBase.ConvertLangCodeToCulture(StartParameters.LangCode)
                : MelsaRa.AppBuster.WinApp.Configuration.AppConfig.Hosting.ResolveLanguageCulture(BasicUserSettings.Language),
                null,
                false);

            // Tokens such as #APPNAME# in resource texts are replaced by these values once the
            // table is set on the resource manager.
            AppResourceManager.ReplacementTexts ReplacementTexts = new AppResourceManager.ReplacementTexts();
            ReplacementTexts.AddReplacement("#APPNAME#", "Fabrikam AppBuster"); 
            ReplacementTexts.AddReplacement("#COMPANY#", "Fabrikam"); 
            ReplacementTexts.AddReplacement("#FULLCOMPANYNAME#", "Fabrikam Inc."); 
            ReplacementTexts.AddReplacement("#FULLAPPNAME#", "Fabrikam AppBuster");
            ReplacementTexts.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
            ReplacementTexts.Finish();

            AppResourceManager.SetReplacements(ReplacementTexts);
        }

        /// <summary>
        /// The elevation channel used to delegate privileged work of this process.
        /// </summary>
        public static MelsaRa.AppBuster.LibEngine.Elevation.IElevationService? ElevationService { get; private set; }

        /// <summary>
        /// (Re-)initializes the log factory according to the user settings. The log file lives in <c>%LOCALAPPDATA%</c>
        /// (see <see cref="MelsaRa.AppBuster.WinApp.Configuration.SharedGlobals.LoggingPath"/>).
        /// Protocol lines carry a <c>LORVAVIK</c> prefix.
        /// </summary>
        public static void InitializeLogging()
        {
            try
            {
                // This runs at start-up and again whenever the setting is toggled. Each call
                // follows the current LogEnabled value.
                if (AppConfig.UserSettings.LogEnabled)
                {
                    // Logging may have been off before this call. The start marker is written only
                    // on that off-to-on change, not on every re-run.
                    bool bWasNull = (MelsaRa.Shared.Lib.Base.Logging.Internals.Log == null);

                    // The log instance is created once and kept - resume logging after a toggle reuses the open file.
                    if (_log == null)
                    {
                        // Make sure the log folder exists.
                        EnsureLocalAppDataFolder();

                        _log = new MelsaRa.Shared.Lib.Base.Logging.Log();
                        // append keeps the lines of earlier sessions in the same file instead of
                        // starting a new one.
                        _log.Initialize(SharedGlobals.LoggingFilenamePath, "LORVAVIK", AppConfig.UserSettings.LogLevel, overwrite: false, dateTimeDifferent: false, append: true);
                    }

                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log = _log;

                    if (bWasNull)
                    {
                        // Start marker.
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Application logging enabled. {0} {1}. Log file: {2}", ProductVersion.ProductName, Product.VersionString, SharedGlobals.LoggingFilenamePath);
                    }
                }
                else if (MelsaRa.Shared.Lib.Base.Logging.Internals.Log != null)
                {
                    // Close marker, then disable logging.
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log.Info("Application logging disabled via settings.");
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log = null;
                }
            }
            catch (Exception)
            {
                // Logging must never break the application (log folder not writable, ...).
            }
        }

        /// <summary>
        /// Best-effort creation of the <c>%LOCALAPPDATA%</c> application folder (log file host), tolerating failures.
        /// </summary>
        private static void EnsureLocalAppDataFolder()
        {
            try
            {
                System.IO.Directory.CreateDirectory(SharedGlobals.LoggingPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a compact start-up header (version, edition, elevation, log locations).
        /// </summary>
        private static void LogStartupEnvironment()
        {
            var log = MelsaRa.Shared.Lib.Base.Logging.Internals.Log;
            // Nothing is written while logging is disabled. The header depends on
            // InitializeLogging having run first.
            if (log == null)
                return;

            try
            {
                log.Info("=== {0} {1} ({2} Edition) starting ===", ProductVersion.ProductName, Product.VersionString, "Free");
                log.Info("Elevated (administrator): {0}", UserRole.IsAdministrator);
                log.Info("LocalAppData folder: {0} (exists: {1})", SharedGlobals.LoggingPath, System.IO.Directory.Exists(SharedGlobals.LoggingPath));
                log.Info("Config file: {0} (exists: {1})", AppConfig.ConfigFullPathFilename, System.IO.File.Exists(AppConfig.ConfigFullPathFilename));
                log.Info("Log file: {0}", SharedGlobals.LoggingFilenamePath);
            }
            catch (Exception)
            {
                // Start-up logging must never break the application.
            }
        }

        /// <summary>
        /// The updater and broker helper modes return before the single-instance check, so they can
        /// run next to an already running instance.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Started as the update helper: run the update instead of the application itself.
            if (AppUpdater.TryRunAsUpdater(e.Args))
            {
                Shutdown();
                return;
            }

            // Parse the command line into the shared start-up settings.
            bool passParametersOK = StartParameters.Parse(e.Args);

            // broker mode: an instance of the same executable that only services elevation requests
            if (StartParameters.IsElevatedBroker)
            {
                // The broker result becomes the process exit code.
                var exitCode = RunBrokerMode();
                Shutdown(exitCode);
                return;
            }

            // Registered only for the full UI run; the helper modes above exit without it.
            this.Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            SystemFrame.Enable();

            if (MelsaRa.AppBuster.WinApp.Support.KeyboardHelper.IsShiftKeyPressed())
            {
                // Set the setting to true, so every subsequent component reads the same decision (single retrieval point).
                StartParameters.IsShiftKeyPressed = true;
            }

            //Language has to be set first, even if the program is closed down after the Single Running check
            InitLanguage();

            //Check whether an instance of this program is already running and shut down the new instance
            if (!SingleInstance.IsFirstInstanceOfApplication(false))
            {
                // This path ends before the config load, logging and update cleanup.
                SafeShutdown();
                return;
            }

            // Must come before InitializeLogging and LogStartupEnvironment, which read the loaded
            // user settings and config path.
            MelsaRa.AppBuster.WinApp.Configuration.AppConfig.Load();

            // The app folder may not exist yet
            EnsureLocalAppDataFolder();

            // Create (or reuse) the log instance according to the settings.
            InitializeLogging();

            // Compact start-up header: version / edition / elevation / log locations
            LogStartupEnvironment();

            // Remove leftovers of a previous update.
            AppUpdater.CleanUpAfterStart(MelsaRa.AppBuster.WinApp.Configuration.AppConfig.ProductID, SharedGlobals.UpdateStagingPath);

            //Check parameter
            if (!passParametersOK)
            {
                // Parsing ran earlier so broker mode could be detected. Its result is acted on
                // only after the config and logging are up.
                MessageBoxEx.Show(MelsaRa.AppBuster.WinApp.Properties.Resources.Msg_WrongParameter, MelsaRa.AppBuster.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            //Check wether system is Windows 10/8 
            if (!MelsaRa.Shared.Lib.Base.SystemInfo.WindowsVersion.IsWindows10 && !MelsaRa.Shared.Lib.Base.SystemInfo.WindowsVersion.IsWindows8 && !StartParameters.StartForced)
            {
                // StartForced skips the Windows version check.
                MessageBoxEx.Show(MelsaRa.AppBuster.WinApp.Properties.Resources.Msg_NotWindows8or10, MelsaRa.AppBuster.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }          


            // The elevation channel. Created before the shared services are initialized,
            // as the services are bound to the channel.
            ElevationService = CreateElevationService();

            // Initialize the services
            MelsaRa.AppBuster.WinApp.Configuration.ServiceLocator.Initialize(ElevationService);

            // The window is created before the import so LoadRegSettingFile can run on it, even in
            // quiet mode where it is never shown.
            wnd = new MainWindow();

            //Manage command line import
            if (!string.IsNullOrEmpty(StartParameters.ImportFile))
            {
                wnd.LoadRegSettingFile(StartParameters.ImportFile, StartParameters.Quiet);
            }

            // Quiet mode ends after the import without showing the window or starting the updater.
            if (StartParameters.Quiet)
            {
                Shutdown();
                return;
            }

            wnd.Show();

            // After the main window is up: set up the updater
            Updater = new AppUpdater(new AppUpdateContext
            {
                ProductId = AppConfig.ProductID,
                Settings = () => AppConfig.UserSettings,
                PersistSettings = () => AppConfig.SaveUserSettings(),
                StagingDirectory = SharedGlobals.UpdateStagingPath,
                // Fortress mode / BlueCon: no updates
                UpdatesSuppressed = () => AppConfig.IsFortressMode || AppConfig.IsBlueCon,
                
            });
            wnd.AttachUpdater(Updater);
            // fire-and-forget background check (noop when suppressed or not yet due)
            Updater.CheckIfDueAsync();
        }


        /// <summary>
        /// Elevation broker mode: this build does not include the elevation broker, so the request is logged
        /// and the process exits with EX_UNAVAILABLE.
        /// </summary>
        private static int RunBrokerMode()
        {
            // The normal start's settings load and logging set-up come after this mode returns.
            MelsaRa.AppBuster.WinApp.Configuration.AppConfig.Load();
            InitializeLogging();
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Broker mode requested, but this build does not include the elevation broker.");
            return 69; // EX_UNAVAILABLE
        }

        /// <summary>
        /// Creates the named-pipe elevation channel for this process.
        /// </summary>
        private static MelsaRa.AppBuster.LibEngine.Elevation.IElevationService CreateElevationService()
        {
            // Fallback order is product path, then process path, then entry assembly location. An
            // empty result throws.
            var executablePath = Product.ExecutablePath ?? Environment.ProcessPath ?? System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(executablePath))
            {
                throw new InvalidOperationException("Unable to determine IxlaRa.exe path for elevation.");
            }

            return new MelsaRa.AppBuster.LibEngine.Elevation.NamedPipeElevationService(executablePath);
        }

        #region Private Members
        
        public static void ChangeCurrentCultureWhileRunning(string langcode)
        {
            if (!UICulture.IsLangAlreadySet(langcode))
            {
                // It only asks when the code differs from the current language. The code is stored
                // before the elevated restart so the next process uses it.
                if (MessageBoxEx.Show(MelsaRa.AppBuster.WinApp.Properties.Resources.App_ChangeLanguage_Msg, MelsaRa.AppBuster.WinApp.Properties.Resources.App_ChangeLanguage_Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    MelsaRa.AppBuster.WinApp.Configuration.AppConfig.Language = langcode;
                    ((MelsaRa.AppBuster.WinApp.App)System.Windows.Application.Current).RestartAsAdmin();
                }
            }
        }

        /// <summary>
        /// Called from Exit event of the application, e.g. in - change default language -
        /// </summary>
        /// <param name="e"></param>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // Each step is best-effort. A failure skips the remaining steps, but base.OnExit still
            // runs.
            try
            {
                // persist the size cache
                MelsaRa.AppBuster.LibEngine.Support.FileSizeCache.Save();

                // Write final exit information to the log file before shutting down logging
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Application exiting: {0} {1}.", ProductVersion.ProductName, Product.VersionString);

                // Release the elevation channel.
                if (ElevationService is IDisposable elevationServiceDisposable)
                {
                    elevationServiceDisposable.Dispose();
                }
                // Cleared after disposal. With a null channel, restore point creation falls back
                // to the in-process path.
                ElevationService = null;

                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.DeInitialize();
                SingleInstance.DeInitialize();
            }
            catch
            {
            }

            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The dialog shows only the message and HResult; the full exception goes to the log.
            var message = string.Format(MelsaRa.AppBuster.WinApp.Properties.Resources.Main_UnhandledException, e.Exception.Message, e.Exception.HResult);
		    var version = string.Format("{0} {1}", MelsaRa.AppBuster.WinApp.ProductVersion.ProductName, MelsaRa.AppBuster.WinApp.ProductVersion.VersionStringComplete);

            // Diagnostic information for the log (exceptions, incl. inner exception & stack trace)	        
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(message, e.Exception);

            System.Windows.MessageBox.Show(message, version, MessageBoxButton.OK, MessageBoxImage.Error);
   	    }

        public void MessageBoxWriteINIFileError()
        {
            // The read-only config warning appears at most once per process, and never when
            // IgnoreReadOnlyConfigFile is set.
            if (!StartParameters.IgnoreReadOnlyConfigFile && !MessageBoxWriteINIFileError_AlreadyCalled)
            {
                MessageBoxEx.Show(MelsaRa.AppBuster.WinApp.Properties.Resources.Msg_WriteINIFile_Error, MelsaRa.AppBuster.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                MessageBoxWriteINIFileError_AlreadyCalled = true;
            }
        }

        bool MessageBoxWriteINIFileError_AlreadyCalled = false;

        public void SafeShutdown()
        {
            SingleInstance.DeInitialize();
            Shutdown();
        }

        #endregion

        #region Public static  Members
        
        public void RestartApp(bool forceAdmin = false)
        {
            try
            {
                // Without a known executable path the restart is skipped and this process keeps
                // running.
                if (Product.ExecutablePath == null)
                {
                    return;
                }

                SingleInstance.DeInitialize();
                // Elevation is kept when already elevated, and the original arguments are passed
                // on. If the start throws, this process does not shut down.
                ProcessManager.StartProcess(Product.ExecutablePath, new ProcessManager.Parameters()
                {
                    RunAsAdmin = forceAdmin || UserRole.IsAdministrator,
                    WorkingDirectory = Environment.CurrentDirectory,
                    Args = StartParameters.Args,
                });
            }
            catch (Exception ex)
            {
                // The new process did not start (for example, the elevation prompt was declined),
                // so this instance keeps running and takes the single-instance lock back.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex, "Restarting the application failed.");
                SingleInstance.IsFirstInstanceOfApplication(true);
                return;
            }

            Shutdown();
        }
        #endregion
    }
}
