using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Settings;
using System.Windows;

using static MelsaRa.AppBuster.WinApp.Properties.Resources;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// Builds and shows the settings dialog of the application.
    /// </summary>
    public static class AppSettingsDialog
    {
        /// <summary>Outcome of the dialog: the edited copy plus change flags.</summary>
        public sealed class Result
        {
            /// <summary>True if the user confirmed with OK.</summary>
            public bool Confirmed { get; init; }

            /// <summary>Independent deep clone of the settings with the applied values.</summary>
            public UserSettings NewUserSettings { get; init; } = default!;

            /// <summary>True if any property actually changed value.</summary>
            public bool HaveSettingsChanged { get; init; }

            /// <summary>True if the language changed.</summary>
            public bool LanguageChanged { get; init; }

            /// <summary>True if the view mode changed.</summary>
            public bool AppViewModeChanged { get; init; }

            /// <summary>True if the Winget feature flag changed.</summary>
            public bool WingetFeatureChanged { get; init; }
        }

        /// <summary>
        /// Edits happen on a clone, so the caller's settings are never changed here. The caller
        /// applies NewUserSettings itself, and only when Confirmed is true.
        /// </summary>
        public static Result Show(Window? owner, UserSettings settings,
                                  Func<Task>? checkForUpdateNow = null)
        {
            // Edit a clone - live properties only change on OK.
            UserSettings Edited = settings.Clone<UserSettings>();

            SettingsModel Model = new SettingsModel
            {
                Title = SettingsDialog_Title,
                HelpID = SharedGlobals.HelpID_SettingsDialog,
            };

            GeneralSettingsPage GeneralPage = Model.AddGeneralPage(Edited, SharedGlobals.Localizations, new GeneralSettingsPageOptions {
                Hosting = AppConfig.Hosting,
                ViewModes = GeneralSettingsPage.AllViewModes,
            });

            // Both getters read the live AppConfig.UserSettings, not the clone, so the page shows
            // what an update check has written. An unparsable version string shows as no version.
            // CheckNow is null when no callback is given.
            Model.AddUpdatePage(Edited, new UpdateSettingsPageOptions {
                GetLastCheckUtc = () => AppConfig.UserSettings.LastUpdateCheckUtc,
                GetAvailableVersion = () => Version.TryParse(AppConfig.UserSettings.UpdateAvailableVersion, out Version? Parsed) ? Parsed : null,
                // The page refreshes itself after the check.
                CheckNow = (checkForUpdateNow is null) ? null : async (ISettingsDialogHost host) => { await checkForUpdateNow(); host.Refresh(); },
            });

            // Winget integration lives in its own tab.
            SettingsPage WingetPage = new SettingsPage("winget", Settings_Tab_Winget, WingetGlyph);
            WingetPage.AddParagraph(Settings_Tab_Winget_Info);
            WingetPage.AddGroup(new SettingsItem[] {
                new SettingsToggle {
                    Key = "winget.enabled",
                    Title = Settings_Winget_Enable,
                    Description = Settings_Winget_Enable_Hint,
                    Getter = () => Edited.WingetFeatureEnabled,
                    Setter = (bool value) => Edited.WingetFeatureEnabled = value,
                    EnabledWhen = () => AppConfig.IsWingetAvailable,
                    // Only when the tool is missing.
                    Explain = () => AppConfig.IsWingetAvailable ? null : Settings_Winget_NotInstalled,
                },
            });
            Model.Pages.Add(WingetPage);

            // Log viewer last.
            Model.AddLogPage(Edited);

            // Blocks until the dialog closes. It returns true only when the user confirmed.
            bool Ok = SettingsDialog.Show(Model, owner);

            // On cancel every flag is false, and NewUserSettings may still hold edits that must be
            // ignored. Language and view-mode flags come from the page; the Winget flag compares
            // the original with the clone.
            return new Result {
                Confirmed = Ok,
                NewUserSettings = Edited,
                HaveSettingsChanged = Ok && !settings.IsIdentical(Edited),
                LanguageChanged = Ok && GeneralPage.LanguageChanged,
                AppViewModeChanged = Ok && GeneralPage.ViewModeChanged,
                WingetFeatureChanged = Ok && (settings.WingetFeatureEnabled != Edited.WingetFeatureEnabled),
            };
        }

        /// <summary>
        /// Single-character string used as the icon of the Winget tab.
        /// </summary>
        private static readonly string WingetGlyph = '\uE896'.ToString();
    }
}
