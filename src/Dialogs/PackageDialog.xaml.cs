using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Security;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.AppBuster.WinApp.Support;
using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.AppBuster.WinApp.Dialogs
{
    /// <summary>
    /// Interaction logic for PackageDialog.xaml
    /// </summary>
    public partial class PackageDialog : Window
    {
        /// <summary>Number of app chips shown before the remainder rolls up into a "+ N" chip.</summary>
        private const int CompactChipCount = 6;

        /// <summary>
        /// Kept nullable. ViewModels reads it as an empty sequence when null, so counts become 0
        /// and every Any() check is false.
        /// </summary>
        private List<AppPackageVM>? AppPackage_ViewModels;
        private IEnumerable<AppPackageVM> ViewModels => AppPackage_ViewModels ?? Enumerable.Empty<AppPackageVM>();

        /// <summary>
        /// With DialogType.None neither Init branch runs. _scope stays None, so OK is never
        /// enabled.
        /// </summary>
        private DialogType Type;

        /// <summary>
        /// These are placeholders. Window_Loaded resolves the themed brushes before Init first
        /// paints the tiles with them.
        /// </summary>
        private Brush _tileRestBg = Brushes.Transparent;
        private Brush _tileRestBorder = Brushes.Transparent;
        private Brush _accentBrush = Brushes.DodgerBlue;

        /// <summary>The full app list stays collapsed until the user asks to see it.</summary>
        private bool _showingAll;

        public enum DialogType
        {
            None,
            Uninstall,
            Install
        }

        private enum ScopeChoice { None, CurrentUser, AllUsers, Machine }

        /// <summary>
        /// None means no scope is chosen, and OK stays disabled while it holds.
        /// </summary>
        private ScopeChoice _scope = ScopeChoice.None;

        /// <summary>Backing store for the compact app summary and the "review all" list.</summary>
        public sealed class ChipItem
        {
            /// <summary>
            /// The templates bind the item itself, so the text shown comes from ToString. A chip
            /// with no Vm that is not IsMore shows an empty string.
            /// </summary>
            public AppPackageVM? Vm { get; set; }

            public bool IsMore { get; set; }
            public string? MoreText { get; set; }

            public override string ToString()
                => IsMore ? MoreText ?? string.Empty : Vm?.DisplayName ?? string.Empty;
        }

        /// <summary>
        /// These are set only on the store-app uninstall path. On every other path they stay false,
        /// and the scope section is collapsed there.
        /// </summary>
        private bool _currentUserEnabled;
        private bool _allUsersEnabled;
        private bool _machineEnabled;

        /// <summary>True when at least one selected package is a Windows store (MSIX) app.</summary>
        private bool HasStoreApps => ViewModels.Any(p => p.IsWindowsApp);

        /// <summary>True when at least one selected package is a program (non-store) application.</summary>
        private bool HasNonStoreApps => ViewModels.Any(p => !p.IsWindowsApp);

        /// <summary>
        /// The constructor only stores its arguments. All UI setup waits for Window_Loaded.
        /// </summary>
        public PackageDialog(DialogType type, List<AppPackageVM> appPackage_ViewModels)
        {
            InitializeComponent();

            WindowEx.CenterWindow(this);
            Type = type;
            AppPackage_ViewModels = appPackage_ViewModels;
        }

        /// <summary>
        /// Maps the selected scope to the engine RemovalType.
        /// </summary>
        public AppPackage.RemovalType GetSelectedRemovalType() => _scope switch
        {
            ScopeChoice.Machine => AppPackage.RemovalType.MachineWide,
            ScopeChoice.AllUsers => AppPackage.RemovalType.ForAllUserProfiles,
            ScopeChoice.CurrentUser => AppPackage.RemovalType.ForCurrentUserProfileOnly,
            _ => AppPackage.RemovalType.None
        };

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been shown with ShowDialog,
            // otherwise WPF throws.
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: RefreshTiles, called from Init, paints the tiles with the brushes and
            // shield image resolved here.
            ResolveBrushes();
            Init();
        }

        /// <summary>
        /// Resolves the themed brushes the dialog paints with, so it keeps matching the application theme
        /// rather than hard-coding colours. A neutral/accent fallback covers themes that do not define them.
        /// </summary>
        private void ResolveBrushes()
        {
            _tileRestBg = FindBrush("CardSurfaceBrush", Color.FromRgb(255, 255, 255));
            _tileRestBorder = FindBrush("CardStrokeBrush", Color.FromRgb(229, 231, 235));
            _accentBrush = FindBrush("Win11AccentBrush", Color.FromRgb(0, 120, 212));

            var shield = UacShield.Image;
            Shield_AllUsers.Source = shield;
            Shield_Machine.Source = shield;
            OKShield.Source = shield;
        }

        private Brush FindBrush(string key, Color fallback)
        {
            return (TryFindResource(key) as Brush) ?? new SolidColorBrush(fallback);
        }

        private void Init()
        {
            int count = ViewModels.Count();

            if (Type == DialogType.Uninstall)
            {
                InitUninstall();
            }
            else if (Type == DialogType.Install)
            {
                Title = Properties.Resources.PackageDialog_Title_Install;

                HeaderTitle.Text = Properties.Resources.PackageDialog_Title_Install;
                PackageDialog_Install_Explanation.Visibility = Visibility.Visible;

                // When the process runs under another account than the session, the explanation names both.
                if (SessionUser.IsProcessUserDifferentFromSessionUser)
                {
                    TextBlockHelper.SetFormattedText(
                        PackageDialog_Install_Explanation,
                        Properties.Resources.PackageDialog_Explanation_Install + Environment.NewLine + Environment.NewLine +
                            string.Format(Properties.Resources.PackageDialog_Install_OtherAccount,
                                SessionUser.ProcessUserName, SessionUser.SessionUserName));
                }

                ScopeSection.Visibility = Visibility.Collapsed;
                DesktopOnlyPanel.Visibility = Visibility.Collapsed;
                _scope = ScopeChoice.CurrentUser;
            }
            // The subtitle talks about scope, so it follows the scope section. It is hidden for
            // installs and for program-only uninstalls.
            HeaderSub.Visibility = ScopeSection.Visibility;

            // Order matters: RefreshTiles reads _scope and ScopeSection as set above.
            // UpdateButtons then reads the checkbox state that RefreshTiles may have reset.
            BuildAppRecap(count);
            RefreshTiles();
            UpdateButtons();
        }

        private void InitUninstall()
        {
            int count = ViewModels.Count();

            // When only leftovers are selected, the wording switches to removing leftovers.
            bool allLeftovers = count > 0 && ViewModels.All(p => p.IsLeftover);

            Title = allLeftovers ? Properties.Resources.PackageDialog_Title_Remove : Properties.Resources.PackageDialog_Title_Uninstall;

            // For example, 1 app uses the singular header resource, while 3 apps format the N
            // resource with 3.
            HeaderTitle.Text = allLeftovers
                ? count == 1 ? Properties.Resources.PackageDialog_Header_Remove_1 : string.Format(Properties.Resources.PackageDialog_Header_Remove_N, count)
                : count == 1 ? Properties.Resources.PackageDialog_Header_1 : string.Format(Properties.Resources.PackageDialog_Header_N, count);

            OKLabel.Text = allLeftovers ? Properties.Resources.PackageDialog_Button_RemoveLeftovers : Properties.Resources.PackageDialog_Button_Remove;
            AutomationProperties.SetName(OK, OKLabel.Text); // names the button for screen readers

            bool adminMode = UserRole.IsAdministrator;
            bool hasStore = HasStoreApps;
            bool hasNonStore = HasNonStoreApps;

            // When any selected app is defective, explain up front that its removal finishes after a Windows reboot.
            DefectInfoPanel.Visibility = ViewModels.Any(p => p.IsDefectApp) ? Visibility.Visible : Visibility.Collapsed;

            // With no store app there is no scope choice. _scope is preset so OK is enabled at
            // once, and the tile flags stay false.
            if (!hasStore)
            {
                // Program (non-store) uninstall only: no scope choice is offered.
                ScopeSection.Visibility = Visibility.Collapsed;
                // The every-user note is not shown when only leftovers are selected.
                DesktopOnlyPanel.Visibility = allLeftovers ? Visibility.Collapsed : Visibility.Visible;
                _scope = ScopeChoice.CurrentUser;
                return;
            }

            ScopeSection.Visibility = Visibility.Visible;

            // The machine scope is always offered. The other two depend on the selection and on
            // admin rights.
            _currentUserEnabled = IsUninstallForCurrentUserPossible();
            _allUsersEnabled = IsUninstallForAllUsersMeaningful();
            _machineEnabled = true;

            // A tile the selection cannot be removed at is hidden, not disabled.
            Tile_CurrentUser.Visibility = _currentUserEnabled ? Visibility.Visible : Visibility.Collapsed;
            Tile_AllUsers.Visibility = _allUsersEnabled ? Visibility.Visible : Visibility.Collapsed;

            // The wording differs once the session (open) account and the process (elevated) account are two
            // distinct profiles.
            if (SessionUser.IsProcessUserDifferentFromSessionUser)
            {
                CurrentUserDesc.Text = string.Format(Properties.Resources.PackageDialog_RemovalType_CurrentUser_Desc_OtherAccount,
                    SessionUser.ProcessUserName, SessionUser.SessionUserName);
            }

            // The administrator privilege is only required for the scopes that touch other user profiles / the
            // machine itself: for those tiles a user account control (UAC) shield is displayed when the rights are missing.
            Shield_AllUsers.Visibility = adminMode ? Visibility.Collapsed : Visibility.Visible;
            Shield_Machine.Visibility = adminMode ? Visibility.Collapsed : Visibility.Visible;

            // The default is the narrowest available scope. If that falls to Machine, the warning
            // shows and OK waits for the checkbox.
            _scope = _currentUserEnabled ? ScopeChoice.CurrentUser
                   : _allUsersEnabled ? ScopeChoice.AllUsers
                   : ScopeChoice.Machine;

            // This is shown only for a mixed selection, whose programs the strip says are removed
            // for every user whatever the scope.
            InfoStrip.Visibility = hasNonStore ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// True when at least one selected app is actually installed for the account this process runs under,
        /// which is what the "Current user" scope removes — enabling the tile otherwise removes nothing.
        /// </summary>
        private bool IsUninstallForCurrentUserPossible()
        {
            // Comparing with == true also rejects null, so an unknown install state never enables
            // the tile.
            return ViewModels.Any(p => p.IsWindowsApp && p.IsInstalledForCurrentUser == true);
        }

        /// <summary>
        /// Without administrator rights the "All users" scope is always offered. With them, it is offered only
        /// when at least one selected app is present under another account or is not installed for the current
        /// user at all; otherwise the tile would just duplicate "Current user".
        /// </summary>
        private bool IsUninstallForAllUsersMeaningful()
        {
            if (!UserRole.IsAdministrator)
            {
                return true;
            }

            // Example: an admin selects one store app installed only for this user (users 1,
            // installed true), giving false, so the tile is hidden. With 2 users it gives true.
            // Non-store apps never count here.
            return ViewModels.Any(p => p.IsWindowsApp &&
                (p.PackageUsersCount > 1 || p.IsInstalledForCurrentUser != true));
        }

        /// <summary>
        /// Compact summary of the selection: every app shown if there are only a few, otherwise the first
        /// CompactChipCount names followed by a "+ N" roll-up.
        /// </summary>
        private void BuildAppRecap(int count)
        {
            var vms = ViewModels.ToList();
            SelectedAppsCount.Text = count == 1 ? Properties.Resources.PackageDialog_Selected_1 : string.Format(Properties.Resources.PackageDialog_Selected_N, count);

            var compact = vms.Take(CompactChipCount).Select(vm => new ChipItem { Vm = vm }).ToList();
            // Example: 9 apps give 6 chips plus a "+ 3" chip. 4 apps give 4 chips, remaining is 0,
            // and there is no roll-up chip.
            int remaining = vms.Count - Math.Min(CompactChipCount, vms.Count);
            if (remaining > 0)
            {
                compact.Add(new ChipItem { IsMore = true, MoreText = string.Format(Properties.Resources.PackageDialog_MoreChip, remaining) });
            }

            ChipsItems.ItemsSource = compact;
            // The full list always holds every app, whatever the compact view shows.
            FullListItems.ItemsSource = vms.Select(vm => new ChipItem { Vm = vm }).ToList();

            // The "review all" toggle is only worth showing when the compact summary actually rolls up.
            ReviewAllButton.Visibility = vms.Count > CompactChipCount ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Re-paints the three scope tiles: disabled options are dimmed and non-interactive, the selected one
        /// gets the accent border, and the machine-wide warning shows only when that scope is active.
        /// </summary>
        private void RefreshTiles()
        {
            StyleTile(Tile_CurrentUser, _scope == ScopeChoice.CurrentUser, _currentUserEnabled);
            StyleTile(Tile_AllUsers, _scope == ScopeChoice.AllUsers, _allUsersEnabled);
            StyleTile(Tile_Machine, _scope == ScopeChoice.Machine, _machineEnabled);

            // The check also requires the scope section to be visible, so the warning never
            // appears for installs or program-only uninstalls.
            bool machine = _scope == ScopeChoice.Machine && ScopeSection.Visibility == Visibility.Visible;
            MachineWarningStrip.Visibility = machine ? Visibility.Visible : Visibility.Collapsed;
            if (!machine)
            {
                // Leaving the machine scope clears the confirmation, so choosing it again asks
                // again.
                MachineConfirmCheckBox.IsChecked = false;
            }
        }

        private void MachineConfirm_Changed(object sender, RoutedEventArgs e) => UpdateButtons();

        private void StyleTile(ScopeTile tile, bool selected, bool enabled)
        {
            tile.Opacity = enabled ? 1.0 : 0.5;
            tile.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
            tile.Background = _tileRestBg;
            tile.BorderBrush = selected ? _accentBrush : _tileRestBorder;
            tile.BorderThickness = new Thickness(selected ? 1.5 : 1);

            // ScopeTile owns the hover/pressed/selected/disabled fill; the dialog only decides what is selected
            // and available.
            tile.IsSelected = selected;
            tile.IsAvailable = enabled;
        }

        private void SelectScope(ScopeChoice choice, bool enabled)
        {
            // Clicks on unavailable tiles are ignored, which keeps _scope on an enabled choice.
            if (!enabled)
            {
                return;
            }

            _scope = choice;
            RefreshTiles();
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // This guards calls made before InitializeComponent has assigned the named elements.
            if (OK is null)
            {
                return;
            }

            // Example: with the machine scope, OK is disabled while the box is unchecked and
            // enabled once it is checked.
            OK.IsEnabled = _scope != ScopeChoice.None &&
                           (_scope != ScopeChoice.Machine || MachineConfirmCheckBox.IsChecked == true);

            if (OKShield is not null)
            {
                // The action button carries the shield when the chosen operation needs an elevation the current
                // (non-elevated) session does not have — the other-profiles and machine-wide scopes of an
                // uninstall, a program uninstall, or any install.
                bool shield = !UserRole.IsAdministrator && (Type == DialogType.Install ||
                    _scope == ScopeChoice.AllUsers || _scope == ScopeChoice.Machine || HasNonStoreApps);
                OKShield.Visibility = shield ? Visibility.Visible : Visibility.Collapsed;

                // The elevation tooltip only shows along with the shield.
                ToolTipService.SetIsEnabled(OK, shield);
            }
        }

        private void ReviewAll_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the compact chips for the full scrollable list, and the button text flips to
            // match.
            _showingAll = !_showingAll;
            ChipsItems.Visibility = _showingAll ? Visibility.Collapsed : Visibility.Visible;
            FullListPanel.Visibility = _showingAll ? Visibility.Visible : Visibility.Collapsed;
            ReviewAllButton.Content = _showingAll ? Properties.Resources.PackageDialog_ShowLess : Properties.Resources.PackageDialog_ReviewAll;
        }

        private void Tile_CurrentUser_Click(object sender, EventArgs e) => SelectScope(ScopeChoice.CurrentUser, _currentUserEnabled);

        private void Tile_AllUsers_Click(object sender, EventArgs e) => SelectScope(ScopeChoice.AllUsers, _allUsersEnabled);

        private void Tile_Machine_Click(object sender, EventArgs e) => SelectScope(ScopeChoice.Machine, _machineEnabled);
    }
}
