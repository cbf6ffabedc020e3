/*
 * Wraps one scanned app package model as a bindable row for a WPF DataGrid, turning the model's
 * flags, sizes, versions, package identities and orphan classification into localized display
 * texts. Almost every property reads straight through the AppPackage field, so swapping the model
 * with RebindModel and raising a blanket change notification refreshes the whole row. Selection
 * state is kept by the parent list, keyed by Fullname or by ComponentType. File sizes are computed
 * on a background task when the model reports zero, and the result comes back through a Progress
 * callback that raises the size properties. Icons and logos are computed lazily and cached; the
 * icon is recolored to suit the current card theme.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.AppBuster.LibEngine;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.AppBuster.WinApp.ViewModel
{
    public class AppPackageVM : ObservableObject
    {
        /// <summary>
        /// Prepended to AutomationIdentity to form AutomationId, so every row id starts with this
        /// text.
        /// </summary>
        public const string AutomationIdPrefix = "App.";

        /// <summary>
        /// One label/content pair for the details list; an instance with an empty label or content
        /// stands for a separator and reports IsValid false.
        /// </summary>
        public class Info
        {
            public bool IsValid
            {
                get { return !string.IsNullOrEmpty(Label) && !string.IsNullOrEmpty(Content); }
            }

            /// <summary>
            /// Builds the label-prefixed text of this pair for the clipboard, one output line per
            /// non-empty content line. Example: Label "Name:", Content "A\r\nB", indent 2 gives
            /// "Name:" + two spaces + " A", then a newline, then five spaces (the label's width) +
            /// two spaces + " B". Errors are logged and whatever text was built so far is returned.
            /// </summary>
            public string GetClipboardText(int indent)
            {
                // This local shadows the Content property; the property is reached through
                // this.Content below.
                string Content = string.Empty;
                try
                {
                    if (this.Content != null)
                    {
                        List<string> lines = new List<string>();
                        // RemoveEmptyEntries drops the empty piece between '\r' and '\n', so CRLF
                        // content does not produce blank lines.
                        lines.AddRange(this.Content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

                        string ContentLabel = Label;
                        foreach (string line in lines)
                        {
                            if (Content.Length > 0)
                                Content += Environment.NewLine;

                            Content += string.Format("{0}{2} {1}", ContentLabel, line, new string(' ', indent));
                            // After the first line the label is replaced by spaces of the same
                            // length, so later lines line up under the first line's content.
                            ContentLabel = new string(' ', Label?.Length ?? 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("Error getting clipboard text", ex);
                }
                return Content;
            }
            public string Label { get; set; } = string.Empty;
            public string Content { get; set; } = string.Empty;
        }
        /// <summary>
        /// Builds the details list from the ordered profile items in the resources: each item names
        /// a property of this class, read by reflection, and only non-empty string values are
        /// listed. A separator key adds an empty Info only after at least one value was added and
        /// not twice in a row. Returns null if anything throws.
        /// </summary>
        public List<Info> GetInfos()
        {
            try
            {
                List<Info> infos = new List<Info>();
                ProfileItems appPackageProperties = new ProfileItems(Resources.ResourceManager);
                bool AddSeparator = false;
                int ItemCount = 0;
                foreach (ProfileItem item in appPackageProperties)
                {
                    if (ProfileItems.IsSeparator(item.Key) && !AddSeparator)
                    {
                        // A separator before the first real value is skipped, so the list never
                        // starts with an empty entry.
                        if (ItemCount != 0)
                        {
                            infos.Add(new Info());
                            AddSeparator = true;
                        }
                    }
                    else
                    {

                        // The item name must match a public property of AppPackageVM exactly;
                        // unknown names are ignored.
                        System.Reflection.PropertyInfo? Property = typeof(AppPackageVM).GetProperty(item.Name ?? string.Empty);
                        if (Property != null)
                        {
                            object? value = Property.GetValue(this, null);
                            // Non-string values (bools, numbers, dates) give null here and are
                            // skipped, as are empty strings.
                            if (!string.IsNullOrEmpty(value as string))
                            {
                                Info Info = new()
                                {
                                    Label = item?.Label,
                                    Content = (string)value
                                };
                                infos.Add(Info);
                                ItemCount++;
                                // Resetting the flag lets the next separator key add an empty
                                // entry again.
                                AddSeparator = false;
                            }
                        }
                    }
                }
                return infos;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Error while adding elements", ex);
                return null;
            }
        }

        /// <summary>
        /// Owner list that holds the selection state; set once by Init.
        /// </summary>
        private AppPackageListVM? ParentList;
        /// <summary>
        /// The wrapped model; nearly every property below reads through it and falls back to a
        /// default when it is null.
        /// </summary>
        internal AppPackage? AppPackage;
        /// <summary>
        /// Kept so EnsureFileSize can start the deferred size calculation later.
        /// </summary>
        private DataGrid? _dataGrid;

        // Stable AutomationId: prefers the PackageFamilyName, then the last segment
        // of the product's registry key path, then Fullname / DisplayName
        // so every entry gets a usable identity.
        public string AutomationId => AutomationIdPrefix + AutomationIdentity;

        /// <summary>
        /// Falls through four sources. Example: a desktop app with no family name and source key
        /// path "...\Uninstall\Foo" yields "Foo"; a path without a backslash gives LastIndexOf -1,
        /// so the whole path is used.
        /// </summary>
        private string AutomationIdentity
        {
            get
            {
                if (AppPackage == null)
                    return string.Empty;

                if (!string.IsNullOrEmpty(AppPackage.FamilyName))
                    return AppPackage.FamilyName;

                string? sourceKeyPath = AppPackage.ProductProperties?.FirstOrDefault()?.SourceKeyPath;
                if (!string.IsNullOrEmpty(sourceKeyPath))
                    return sourceKeyPath.Substring(sourceKeyPath.LastIndexOf('\\') + 1);

                return AppPackage.Fullname ?? AppPackage.DisplayName ?? string.Empty;
            }
        }

        /// <summary>
        /// Builds a comma-separated list of the chips the row shows, for screen readers; it is
        /// empty when no chip applies. The recommendation and update entries follow the same column
        /// switches as the visible chips.
        /// </summary>
        public string AccessibleStatus
        {
            get
            {
                List<string> states = new List<string>();
                if (IsNewOrChanged)
                    states.Add(Resources.MainWindow_Chip_New);
                if (IsSystemComponent)
                    states.Add(Resources.SmartView_System);
                if (IsFrameworkComponent)
                    states.Add(Resources.SmartView_Framework);
                if (ShowRecommendationChips && Recommendation == RecommendationType.Remove)
                    states.Add(Resources.DataGrid_RecommendationType_Remove);
                if (ShowRecommendationChips && Recommendation == RecommendationType.Optional)
                    states.Add(Resources.DataGrid_RecommendationType_Optional);
                if (ShowUpdateChip)
                    states.Add(Resources.MainWindow_Button_Update);
                return string.Join(", ", states);
            }
        }

        /// <summary>
        /// A plain property with no change notification; the *WithSearch texts only reflect a new
        /// value when bindings re-read them.
        /// </summary>
        public string SearchText { get; set; } = string.Empty;

        /// <summary>
        /// With deferSize true the size calculation is postponed until EnsureFileSize is called.
        /// </summary>
        public AppPackageVM(DataGrid dataGrid, AppPackageListVM parentList, AppPackage appPackage, bool deferSize = false)
        {
            _dataGrid = dataGrid;
            Init(parentList, appPackage);

            if (!deferSize)
                GetFileSize(dataGrid);
        }

        public void EnsureFileSize()
        {
            if (_dataGrid != null)
                GetFileSize(_dataGrid);
        }

        /// <summary>
        /// An empty property name in PropertyChangedEventArgs tells WPF bindings that all
        /// properties changed, so every bound text is re-read from the model.
        /// </summary>
        public void RefreshAfterScan()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(string.Empty));
            EnsureFileSize();
        }

        /// <summary>
        /// Replaces the model while keeping the parent list and search text, then refreshes all
        /// bindings and starts a size calculation if the new model has no size yet.
        /// </summary>
        public void RebindModel(AppPackage appPackage)
        {
            AppPackage = appPackage;
            RefreshAfterScan();
        }

        private void Init(AppPackageListVM parentList, AppPackage appPackage)
        {
            ParentList = parentList;
            AppPackage = appPackage;

            // A new row starts without search highlighting.
            SearchText = string.Empty;
        }

        public bool IsAvailableForInstall
        {
            get
            { return AppPackage?.IsAvailableForInstall ?? false; }
        }

        /// <summary>
        /// Only Windows (packaged) apps that the model reports as available can be installed from
        /// the row.
        /// </summary>
        public bool CanBeInstalled
        {
            get
            { return IsAvailableForInstall && IsWindowsApp; }
        }

        /// <summary>
        /// True when either the system or the framework flag is set.
        /// </summary>
        public bool IsSystemApp
        {
            get
            { return ComponentType.HasFlag(ComponentType.SystemComponent) || ComponentType.HasFlag(ComponentType.FrameworkComponent); }
        }

        public bool IsSystemComponent
        {
            get
            { return ComponentType.HasFlag(ComponentType.SystemComponent); }
        }

        public bool IsFrameworkComponent
        {
            get
            { return ComponentType.HasFlag(ComponentType.FrameworkComponent); }
        }

        public bool IsOrphanedApp
        {
            get
            { return ComponentType.HasFlag(ComponentType.OrphanedApp); }
        }

        public bool IsOrphanedDesktopApp
        {
            get
            { return ComponentType.HasFlag(ComponentType.OrphanedDesktopApp); }
        }

        public bool IsDefectApp
        {
            get
            { return ComponentType.HasFlag(ComponentType.DefectApp); }
        }

        public bool IsStagedRemnant
        {
            get
            { return ComponentType.HasFlag(ComponentType.StagedRemnant); }
        }

        public bool IsBrokenInstalledApp
        {
            get
            { return AppPackage?.IsBrokenInstalledApp ?? false; }
        }

        /// <summary>
        /// Groups the four leftover kinds: defect, orphaned, orphaned desktop and staged remnant.
        /// </summary>
        public bool IsLeftover
        {
            get
            { return IsDefectApp || IsOrphanedDesktopApp || IsOrphanedApp || IsStagedRemnant; }
        }

        public bool IsNewOrChanged
        {
            get
            { return AppPackage?.IsNewOrChanged ?? false; }
        }


        /// <summary>
        /// Selection is keyed by Fullname in the parent list; a row without a Fullname cannot be
        /// deselected.
        /// </summary>
        public void Deselect()
        {
            if (ParentList != null && Fullname != null)
                ParentList.SetSelected(Fullname, false);
        }

        /// <summary>
        /// Reflects the selection of the whole component-type group from the parent list; the
        /// setter treats null as false.
        /// </summary>
        public bool? IsGroupSelected
        {
            get
            { return ParentList?.GetSelected(ComponentType); }

            set
            { ParentList?.SetSelected(ComponentType, value.GetValueOrDefault()); }
        }

        public bool IsGroupNotUninstallable
        {
            get
            { return ParentList?.GetNotUninstallable(ComponentType) ?? false; }
        }

        /// <summary>
        /// Matches publishers that start with "Microsoft", ignoring case.
        /// </summary>
        public bool IsMicrosoftApp
        {
            get
            { return !string.IsNullOrEmpty(Publisher) && Publisher.StartsWith("Microsoft", StringComparison.InvariantCultureIgnoreCase); }
        }

        public bool IsHidden { get; set; }

        public DateTime? LastUsedDate
        {
            get
            { return AppPackage?.LastUsedDate; }
        }

        public int PackageUsersCount
        {
            get
            { return AppPackage?.PackageUsers?.Count ?? 0; }
        }

        /// <summary>
        /// Never below 1, so a model reporting zero or no interactive users still reads as one
        /// user.
        /// </summary>
        public int DisplayedUsersCount => Math.Max(1, AppPackage?.InteractiveUserCount ?? 0);

        /// <summary>
        /// Tri-state: installed for the current user gives a per-user text (for administrators with
        /// the user count, singular for 1, formatted for more); explicitly not installed for the
        /// user gives the machine text; unknown (null) gives an empty string.
        /// </summary>
        public string InstalledFor
        {
            get
            {
                bool? IsInstalledForCurrentUser = this.IsInstalledForCurrentUser;
                if (IsInstalledForCurrentUser.GetValueOrDefault())
                    return UserRole.IsAdministrator
                        ? DisplayedUsersCount == 1
                            ? Resources.DataGrid_InstalledFor_User_1
                            : string.Format(Resources.DataGrid_InstalledFor_User_N, DisplayedUsersCount)
                        : Resources.DataGrid_InstalledFor_User;

                IsInstalledForCurrentUser = this.IsInstalledForCurrentUser;
                if (IsInstalledForCurrentUser == false)
                    return Resources.DataGrid_InstalledFor_Machine;

                return string.Empty;
            }
        }

        public string? Fullname
        {
            get
            { return AppPackage?.Fullname; }
        }

        /// <summary>
        /// Set from outside when several orphaned entries resolve to the same friendly name; it is
        /// shown in parentheses after that name.
        /// </summary>
        public int? OrphanedDuplicateIndex { get; set; }

        /// <summary>
        /// Orphaned entries with a known confidence use the classification's friendly name
        /// resource, e.g. "Foo (2)" when OrphanedDuplicateIndex is 2. Otherwise, or when the
        /// resource is missing, the model's own display name is returned, which may be null.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if ((IsOrphanedApp || IsOrphanedDesktopApp)
                    && AppPackage?.OrphanedClassification != null
                    && AppPackage.OrphanedClassification.Confidence != OrphanedAppConfidence.Unknown)
                {
                    string? friendly = ResolveOrphanedResource("_FriendlyName");
                    if (!string.IsNullOrEmpty(friendly))
                        return OrphanedDuplicateIndex.HasValue ? $"{friendly} ({OrphanedDuplicateIndex.Value})" : friendly;
                }
                return AppPackage?.DisplayName;
            }
        }

        public override string ToString()
        {
            return DisplayName ?? string.Empty;
        }

        /// <summary>
        /// Highlights the search term in the name and appends the "see description" note when the
        /// term also occurs in the install location.
        /// </summary>
        public string DisplayNameWithSearch
        {
            get { return FindSearchText(DisplayName, checkForDescription: true); }
        }

        /// <summary>
        /// Example: a WindowsApp named "Photos" sorts as "1Photos", so all Windows apps come before
        /// desktop apps and are ordered by name within their group.
        /// </summary>
        public string SortPriority
        {
            get
            {
                // Sort key: a priority per component type followed by the display name.
                string SortPriority = ComponentType switch
                {
                    ComponentType.WindowsApp => "1",
                    ComponentType.DesktopApp => "2",
                    ComponentType.StoreApp => "3",
                    ComponentType.SystemComponent => "4",
                    ComponentType.FrameworkComponent => "5",
                    ComponentType.HiddenApp => "6",
                    ComponentType.OrphanedApp => "7",
                    ComponentType.OrphanedDesktopApp => "8",
                    ComponentType.DefectApp => "9",
                    ComponentType.StagedRemnant => "a",
                    _ => "b",
                };
                // Type prefixes compare as strings. StagedRemnant uses "a" so that it follows "9".
                // A combined ComponentType value matches no arm and takes "b", after all others.
                SortPriority += DisplayName;
                return SortPriority;
            }
        }

        public RecommendationType Recommendation
        {
            get
            { return AppPackage?.Recommendation ?? RecommendationType.None; }
        }

        public bool HasNoRecommendation
        {
            get
            { return AppPackage?.HasNoRecommendation ?? false; }
        }

        /// <summary>
        /// Returns the text unchanged (null as empty) while no search is active. With a search,
        /// matches are wrapped by HighlightText; the install location check lowercases the location
        /// but compares against SearchText as given.
        /// </summary>
        private string FindSearchText(string text, bool checkForDescription)
        {
            string NewText = text ?? string.Empty;
            if (!string.IsNullOrEmpty(SearchText))
            {
                string HighlightedName = HighlightText(text, SearchText);
                if (checkForDescription && (InstalledLocation != null) && (InstalledLocation.ToLower().IndexOf(SearchText) >= 0))
                    HighlightedName += Resources.Search_SeeDescription;

                NewText = HighlightedName;
            }
            return NewText;
        }

        public ComponentType ComponentType
        {
            get
            { return AppPackage?.ComponentType ?? ComponentType.None; }
        }

        /// <summary>
        /// The first matching check wins, so leftover kinds override the install state. Example: a
        /// staged remnant reports its remnant status even if it is installed for the user. Only an
        /// explicit false for the current user leads to the "available" text.
        /// </summary>
        public string Status
        {
            get
            {
                if (IsStagedRemnant)
                    return Resources.AppPackage_Status_StagedRemnant;

                if (IsDefectApp)
                    return Resources.SmartView_Defect;

                if (IsOrphanedDesktopApp)
                    return Resources.SmartView_Orphaned;

                if (IsInstalledForCurrentUser.GetValueOrDefault())
                    return Resources.AppPackage_Status_Installed;

                if (IsAvailableForInstall && IsInstalledForCurrentUser == false)
                    return Resources.AppPackage_Status_AvailableForInstall;

                if (IsUninstallable)
                    return Resources.AppPackage_Status_CannotBeRemoved;

                return Resources.AppPackage_Status_NotAvailable;
            }
        }

        public string Publisher
        {
            get
            { return AppPackage?.Publisher ?? string.Empty; }
        }

        /// <summary>
        /// A combined or None component type matches no arm and gives an empty text.
        /// </summary>
        public string ComponentTypeText
        {
            get
            {
                return ComponentType switch
                {
                    ComponentType.DesktopApp => Resources.DataGrid_ComponentType_DesktopApp,
                    ComponentType.HiddenApp => Resources.DataGrid_ComponentType_HiddenApp,
                    ComponentType.StoreApp => Resources.DataGrid_ComponentType_StoreApp,
                    ComponentType.SystemComponent => Resources.DataGrid_ComponentType_SystemApp,
                    ComponentType.FrameworkComponent => Resources.DataGrid_ComponentType_FrameworkApp,
                    ComponentType.WindowsApp => Resources.DataGrid_ComponentType_WindowsApp,
                    ComponentType.OrphanedApp => Resources.DataGrid_ComponentType_OrphanedApp,
                    ComponentType.OrphanedDesktopApp => Resources.DataGrid_ComponentType_OrphanedDesktopApp,
                    ComponentType.DefectApp => Resources.DataGrid_ComponentType_DefectApp,
                    ComponentType.StagedRemnant => Resources.DataGrid_ComponentType_StagedRemnant,
                    _ => string.Empty,
                };
            }
        }

        public string RecommendationText
        {
            get
            {
                return Recommendation switch
                {
                    RecommendationType.Optional => Resources.DataGrid_RecommendationType_Group_Optional,
                    RecommendationType.Remove => Resources.DataGrid_RecommendationType_Group_Remove,
                    _ => Resources.DataGrid_RecommendationType_Group_None
                };
            }
        }

        /// <summary>
        /// The resource key is built from the enum member name, e.g. a reason named X looks up
        /// "RecommendationReason_X"; a missing resource gives an empty string.
        /// </summary>
        public string RecommendationReasonText
        {
            get
            {
                RecommendationReason reason = AppPackage?.RecommendationReason ?? RecommendationReason.None;
                if (reason == RecommendationReason.None)
                    return string.Empty;
                return Resources.ResourceManager.GetString($"RecommendationReason_{reason}") ?? string.Empty;
            }
        }

        public bool? IsInstalledForCurrentUser
        {
            get
            { return AppPackage?.IsInstalledForCurrentUser; }
        }

        public bool UACIsNormalUser
        {
            get
            {
                if (UserRole.IsAdministrator)
                    return false;

                return true;
            }
        }

        public string? InstalledLocation
        {
            get
            { return AppPackage?.InstalledLocation; }
        }

        public string? InstalledLocationWithSearch
        {
            get
            { return FindSearchText(InstalledLocation, checkForDescription: false); }
        }

        public string? VersionText
        {
            get
            { return AppPackage?.VersionText; }
        }

        public Version? Version
        {
            get
            { return AppPackage?.Version; }
        }

        /// <summary>
        /// Maps one platform to its localized label; an unknown platform yields an empty string.
        /// </summary>
        private string GetPlatform(PackagePlatform platform)
        {
            return platform switch
            {
                PackagePlatform.X86 => Resources.Platform_x86,
                PackagePlatform.X64 => Resources.Platform_x64,
                PackagePlatform.Arm => Resources.Platform_arm,
                PackagePlatform.Arm64 => Resources.Platform_arm64,
                PackagePlatform.Neutral => Resources.Platform_neutral,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Joins the distinct platform labels of a Windows app with the "plus" resource. Example:
        /// X64, X64, Neutral gives the x64 label, the plus text, then the neutral label. An unknown
        /// platform yields an empty label, which Contains always finds, so it adds nothing.
        /// </summary>
        public string PlatformText
        {
            get
            {
                if (IsWindowsApp && AppPackage != null)
                {
                    string TargetPlatform = string.Empty;

                    foreach (PackagePlatform Platform in AppPackage.PackagePlatforms)
                    {
                        string Platformtxt = GetPlatform(Platform);
                        if (!TargetPlatform.Contains(Platformtxt))
                        {
                            if (TargetPlatform.Length > 0)
                                TargetPlatform += Resources.Platform_plus;
                            TargetPlatform += Platformtxt;
                        }
                    }
                    return TargetPlatform;
                }
                return string.Empty;
            }
        }

        // Store apps and staged remnants carry a package identity.
        private bool HasPackageIdentity => AppPackage != null &&
            (AppPackage.IsWindowsApp || AppPackage.IsStagedRemnant);

        /// <summary>
        /// HasPackageIdentity has already checked that AppPackage is not null, so the dereference
        /// below is reached only with a model.
        /// </summary>
        public string PackageFamilyNameText
        {
            get
            {
                if (!HasPackageIdentity)
                    return string.Empty;
                return AppPackage.FamilyName ?? string.Empty;
            }
        }

        /// <summary>
        /// Lists each distinct package full name on its own line.
        /// </summary>
        public string PackageFullNameText
        {
            get
            {
                if (!HasPackageIdentity || AppPackage.Packages == null)
                    return string.Empty;
                return string.Join(Environment.NewLine, AppPackage.Packages.Select(p => p.Id.FullName).Distinct());
            }
        }
        /// <summary>
        /// The registry product data shown in details; only desktop and defect apps have it, and
        /// only the first entry is used.
        /// </summary>
        private LibEngine.MSI.ProductBuilder.ProductProperties? DesktopProduct
        {
            get
            {
                if (!IsDesktopApp && !IsDefectApp)
                    return null;
                return AppPackage?.ProductProperties?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Both conditions must hold: the uninstall command mentions msiexec (any case) and a
        /// product GUID can be extracted from it.
        /// </summary>
        private bool IsMsiProduct(LibEngine.MSI.ProductBuilder.ProductProperties product)
        {
            string UninstallString = product.UninstallString ?? string.Empty;
            return UninstallString.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !string.IsNullOrEmpty(LibEngine.MSI.ProductBuilder.GetProductGuidFromUninstallStringPublic(product.UninstallString));
        }

        public string InstallerTypeText
        {
            get
            {
                LibEngine.MSI.ProductBuilder.ProductProperties? product = DesktopProduct;
                if (product == null)
                    return string.Empty;
                return IsMsiProduct(product) ? Resources.Details_InstallerType_Msi : Resources.Details_InstallerType_Setup;
            }
        }

        /// <summary>
        /// Shown only for MSI products, using the same GUID extraction that IsMsiProduct checked.
        /// </summary>
        public string ProductCodeText
        {
            get
            {
                LibEngine.MSI.ProductBuilder.ProductProperties? product = DesktopProduct;
                if (product == null || !IsMsiProduct(product))
                    return string.Empty;
                return LibEngine.MSI.ProductBuilder.GetProductGuidFromUninstallStringPublic(product.UninstallString);
            }
        }

        public string UninstallCommandText
        {
            get
            {
                LibEngine.MSI.ProductBuilder.ProductProperties? product = DesktopProduct;
                return product?.UninstallString ?? string.Empty;
            }
        }

        /// <summary>
        /// The about link is preferred; the help link is used only when the about link is empty or
        /// whitespace.
        /// </summary>
        public string WebsiteText
        {
            get
            {
                LibEngine.MSI.ProductBuilder.ProductProperties? product = DesktopProduct;
                if (product == null)
                    return string.Empty;
                return !string.IsNullOrWhiteSpace(product.AboutLink) ? product.AboutLink
                    : !string.IsNullOrWhiteSpace(product.HelpLink) ? product.HelpLink : string.Empty;
            }
        }

        public DateTime? InstalledDate
        {
            get
            { return AppPackage?.InstalledDate; }
        }

        public string? InstalledDateText
        {
            // "F" is the full date/time pattern of the current culture.
            get
            { return AppPackage?.InstalledDate?.ToString("F"); }
        }

        /// <summary>
        /// A column counts as shown unless its enum name is listed in the user's hidden columns; a
        /// null list shows every column. The match is exact and case-sensitive.
        /// </summary>
        private static bool ShowAppInfo(AppColumn col)
        {
            return Array.IndexOf(AppConfig.UserSettings.HiddenAppColumns ?? Array.Empty<string>(), col.ToString()) < 0;
        }

        /// <summary>
        /// Builds the grey line under the name from the shown columns in a fixed order: publisher,
        /// version, install date, status, installed-for and type, joined by "  ·  ".
        /// </summary>
        public string SublineText
        {
            get
            {
                List<string> parts = new List<string>();

                // Uses the formatted tooltip text, which already includes any available update.
                string version = VersionToolTip ?? string.Empty;
                bool versionAdded = false;

                if (ShowAppInfo(AppColumn.Publisher))
                {
                    string? publisher = AppPackage?.Publisher;
                    if (!string.IsNullOrWhiteSpace(publisher))
                        parts.Add(publisher);
                }
                if (ShowAppInfo(AppColumn.Version) && version.Length > 0)
                {
                    parts.Add(version);
                    versionAdded = true;
                }
                if (ShowAppInfo(AppColumn.InstalledDate) && AppPackage?.InstalledDate is DateTime installed)
                    parts.Add(installed.ToShortDateString());

                // For installed, defect and orphaned desktop apps that have a version, the status
                // slot shows the version instead of the status word. Example: Version column
                // hidden, Status shown, installed app at 1.2 gives the version text once in this
                // slot.
                if (ShowAppInfo(AppColumn.Status) && !string.IsNullOrWhiteSpace(Status))
                {
                    if (!IsStagedRemnant && (IsInstalledForCurrentUser == true || IsDefectApp || IsOrphanedDesktopApp) && version.Length > 0)
                    {
                        // Version already on the line
                        if (!versionAdded)
                            parts.Add(version);
                    }
                    else
                    {
                        parts.Add(Status);
                    }
                }
                if (ShowAppInfo(AppColumn.InstalledFor) && !string.IsNullOrWhiteSpace(InstalledFor))
                    parts.Add(InstalledFor);
                if (ShowAppInfo(AppColumn.Type) && !string.IsNullOrWhiteSpace(ComponentTypeText))
                    parts.Add(ComponentTypeText);

                return string.Join("  ·  ", parts);
            }
        }
        // Version string with the available update appended inline.
        public string VersionWithUpdateText
        {
            get
            {
                // Example: VersionText "1.2" with update "1.3" available gives "1.2 → 1.3"; no
                // version gives an empty string even if an update exists.
                if (string.IsNullOrWhiteSpace(VersionText))
                    return string.Empty;
                if (!IsWingetUpdateAvailable)
                    return VersionText;
                return $"{VersionText} → {WingetAvailableVersion}";
            }
        }

        public string? VersionToolTip
        {
            get
            {
                string v = VersionWithUpdateText;
                // Null rather than an empty format result, so no tooltip appears when there is no
                // version.
                return v.Length == 0 ? null : string.Format(Resources.AppPackage_Status_Version, v);
            }
        }

        // True when the "Recommendation" subline column is enabled: the safe-uninstall recommendation chip is shown only then.
        public bool ShowRecommendationChips => ShowAppInfo(AppColumn.Recommendation);

        // True when an update is available and the "Winget update" subline column is enabled.
        public bool ShowUpdateChip => IsWingetUpdateAvailable && ShowAppInfo(AppColumn.WingetUpdate);

        // True when the "Size" subline column is enabled.
        public bool ShowSizeText
        {
            get
            {
                return ShowAppInfo(AppColumn.Size);
            }
        }

        // Called after the user changes the selection of the shown subline columns, so the row text/chips and the accessible status are refreshed.
        public void RaiseAppInfoChanged()
        {
            RaisePropertyChanged(nameof(SublineText));
            RaisePropertyChanged(nameof(VersionWithUpdateText));
            RaisePropertyChanged(nameof(VersionToolTip));
            RaisePropertyChanged(nameof(ShowRecommendationChips));
            RaisePropertyChanged(nameof(ShowUpdateChip));
            RaisePropertyChanged(nameof(ShowSizeText));
            RaisePropertyChanged(nameof(AccessibleStatus));
        }

        public long FileSizeApp
        {
            get { return AppPackage?.FileSizeApp ?? 0L; }
        }

        public string FileSizeAppText
        {
            get { return Converter.ConvertBytes(AppPackage?.FileSizeApp ?? 0, 2, true); }
        }

        public long FileSizeData
        {
            get { return AppPackage?.FileSizeData ?? 0; }
        }

        public string FileSizeDataText
        {
            get { return Converter.ConvertBytes(AppPackage?.FileSizeData ?? 0, 2, true); }
        }

        public string Description
        {
            get
            {
                string Description = string.Empty;
                if (AppPackage?.Packages != null)
                {
                    foreach (Windows.ApplicationModel.Package Package in AppPackage.Packages)
                    {
                        if (Description.Length > 0)
                            Description += Environment.NewLine;
                        Description += Package.Id.Name + Environment.NewLine;
                        Description += Package.Id.FullName;
                    }
                }
                return Description;
            }
        }

        public string DescriptionWithSearch
        {
            get
            { return HighlightText(Description, SearchText); }
        }

        // Resolves the "<prefix><suffix>" resource string for the orphaned app's
        // classification. Returns null when there is no classification or the resource is missing.
        private string? ResolveOrphanedResource(string suffix)
        {
            string? prefix = AppPackage?.OrphanedClassification?.ResourceKeyPrefix;
            if (string.IsNullOrEmpty(prefix))
                return null;
            return Resources.ResourceManager.GetString(prefix + suffix);
        }

        public string? OrphanedFriendlyName => ResolveOrphanedResource("_FriendlyName");

        // The original identifier of the orphaned app.
        private string? OrphanedOriginalIdentifier => AppPackage?.OrphanedClassification?.OriginalIdentifier;

        // The original identifier. Null when it matches the friendly name or there is no friendly name.
        public string? OrphanedOriginalName
        {
            get
            {
                string? orig = OrphanedOriginalIdentifier;
                if (string.IsNullOrEmpty(orig))
                    return null;

                string? friendly = ResolveOrphanedResource("_FriendlyName");
                if (string.IsNullOrEmpty(friendly))
                    return null;

                return string.Equals(orig, friendly, StringComparison.OrdinalIgnoreCase) ? null : orig;
            }
        }

        public string? OrphanedVendorProductFamily => ResolveOrphanedResource("_VendorProductFamily");
        public string? OrphanedLikelyPurpose => ResolveOrphanedResource("_LikelyPurpose");

        public string? OrphanedConfidence => ResolveOrphanedConfidence();

        public string? OrphanedDescription => ResolveOrphanedResource("_Description");

        private string? ResolveOrphanedConfidence()
        {
            OrphanedAppInfo? info = AppPackage?.OrphanedClassification;
            if (info == null)
                return null;

            string key = info.Confidence switch
            {
                OrphanedAppConfidence.High => "Orphaned_Confidence_High",
                OrphanedAppConfidence.Medium => "Orphaned_Confidence_Medium",
                _ => "Orphaned_Confidence_Low",
            };

            return Resources.ResourceManager.GetString(key);
        }

        /// <summary>
        /// Sum of app and data sizes; a missing model counts as 0.
        /// </summary>
        public long TotalSize
        {
            get { return (AppPackage?.FileSizeApp ?? 0) + (AppPackage?.FileSizeData ?? 0); }
        }

        public string TotalSizeText
        {
            // Defect and orphaned desktop apps pass showZero false, so a zero size is not shown as
            // a value for them.
            get { return Converter.ConvertBytes(TotalSize, 2, showZero: !this.IsDefectApp && !this.IsOrphanedDesktopApp); }
        }

        public bool AppListEntry
        {
            get { return AppPackage?.AppListEntry ?? false; }
        }

        /// <summary>
        /// Created by GetFileSize; the background task reports through it once sizes are known.
        /// </summary>
        public IProgress<int>? Progress { get; set; }
        /// <summary>
        /// Starts a background size calculation only when the model reports a zero app size; a null
        /// model skips it because null never equals 0. Progress is created on the calling thread,
        /// so when that is the UI thread its callback runs there, raising the size properties and
        /// refreshing the storage overview.
        /// </summary>
        public void GetFileSize(DataGrid dataGrid)
        {
            if (AppPackage?.FileSizeApp == 0)
            {
                Progress = new Progress<int>((totalCount) =>
                {
                    RaisePropertyChanged(nameof(FileSizeApp));
                    RaisePropertyChanged(nameof(FileSizeData));
                    RaisePropertyChanged(nameof(TotalSize));
                    RaisePropertyChanged(nameof(TotalSizeText));
                    MainWindow.Instance?.RefreshOverviewStorage();
                });
                // The task runs on the thread pool, so the constructor and EnsureFileSize return
                // before sizes are known.
                Task task = new(() => this._GetFileSize(dataGrid));
                task.Start();
            }
        }
        /// <summary>
        /// Fills the model's sizes, then reports once to trigger the UI refresh; a failure is
        /// swallowed and nothing is reported, so sizes stay as they were.
        /// </summary>
        private void _GetFileSize(DataGrid dataGrid)
        {
            try
            {
                AppPackage?.GetAllFileSizes();
                Progress?.Report(0);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Resets the cached sizes to zero and the install state to unknown, then raises the
        /// dependent texts. Zero sizes make the next GetFileSize or EnsureFileSize call recompute
        /// them.
        /// </summary>
        public void Refresh()
        {
            if (AppPackage != null)
            {
                AppPackage.FileSizeApp = 0;
                AppPackage.FileSizeData = 0;
                AppPackage.IsInstalledForCurrentUser = null;
            }
            RaisePropertyChanged(nameof(FileSizeApp));
            RaisePropertyChanged(nameof(FileSizeData));
            RaisePropertyChanged(nameof(TotalSize));
            RaisePropertyChanged(nameof(TotalSizeText));
            RaisePropertyChanged(nameof(IsInstalledForCurrentUser));
            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(InstalledFor));
            RaisePropertyChanged(nameof(SublineText));
            RaisePropertyChanged(nameof(VersionWithUpdateText));
            RaisePropertyChanged(nameof(VersionToolTip));
        }
        /// <summary>
        /// Uses the model's background color, falling back to "#00000000", a fully transparent ARGB
        /// color; ColorConverter throws on a string it cannot parse.
        /// </summary>
        public SolidColorBrush AppIconBackgroundColorBrush
        {
            get
            {
                string? Transparent = AppPackage?.AppIconBackgroundColor;
                if (Transparent == null || string.IsNullOrEmpty(Transparent))
                    Transparent = "#00000000";

                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(Transparent));
            }
        }

        public bool IsWindowsApp
        {
            get { return AppPackage?.IsWindowsApp ?? false; }
        }

        public bool IsDesktopApp
        {
            get { return AppPackage?.IsDesktopApp ?? false; }
        }

        public bool IsModifiable
        {
            get { return AppPackage?.IsModifiable ?? false; }
        }

        public void Modify()
        {
            AppPackage?.Modify();
        }

        public bool IsUninstallable
        {
            get { return AppPackage?.IsUninstallable ?? false; }
        }

        public bool IsNotUninstallable
        {
            get { return !this.IsUninstallable; }
        }

        public bool IsWingetUpdateAvailable
        {
            get { return AppPackage?.IsWingetUpdateAvailable ?? false; }
        }

        public string? WingetPackageId
        {
            get { return AppPackage?.WingetPackageId; }
        }

        public string? WingetAvailableVersion
        {
            get { return AppPackage?.WingetAvailableVersion; }
        }

        /// <summary>
        /// Raises a change only when the value actually differs.
        /// </summary>
        public string? WingetUpdateStatus
        {
            get { return _WingetUpdateStatus; }
            set
            {
                if (_WingetUpdateStatus != value)
                {
                    _WingetUpdateStatus = value;
                    RaisePropertyChanged(nameof(WingetUpdateStatus));
                }
            }
        }

        /// <summary>
        /// A status message set through WingetUpdateStatus takes precedence over the available
        /// version.
        /// </summary>
        public string WingetUpdateText
        {
            get
            {
                if (!string.IsNullOrEmpty(_WingetUpdateStatus))
                    return _WingetUpdateStatus;

                if (IsWingetUpdateAvailable)
                    return WingetAvailableVersion ?? string.Empty;

                return string.Empty;
            }
        }

        /// <summary>
        /// Call after the model's winget data changed, so the chip, version texts and accessible
        /// status are re-read.
        /// </summary>
        public void RefreshWingetProperties()
        {
            RaisePropertyChanged(nameof(IsWingetUpdateAvailable));
            RaisePropertyChanged(nameof(WingetPackageId));
            RaisePropertyChanged(nameof(WingetAvailableVersion));
            RaisePropertyChanged(nameof(WingetUpdateText));
            RaisePropertyChanged(nameof(ShowUpdateChip));
            RaisePropertyChanged(nameof(AccessibleStatus));
            RaisePropertyChanged(nameof(SublineText));
            RaisePropertyChanged(nameof(VersionWithUpdateText));
            RaisePropertyChanged(nameof(VersionToolTip));
        }

        public string IsInstalledForCurrentUserVisibility
        {
            // The ?? binds tighter than ?:, so a null install state counts as false and gives
            // "Hidden"; WPF converts these strings to Visibility values.
            get { return AppPackage?.IsInstalledForCurrentUser ?? false ? "Visible" : "Hidden"; }
        }

        private string? _WingetUpdateStatus;

        private BitmapImage? _LogoBitmap;
        /// <summary>
        /// Read-only access to the wrapped model for other classes in the assembly.
        /// </summary>
        internal AppPackage? AppPackageModel => AppPackage;
        /// <summary>
        /// Loaded lazily from the model, falling back to a placeholder icon; any exception leaves
        /// the cache null, so a later read tries again.
        /// </summary>
        public BitmapImage? LogoBitmap
        {
            get
            {
                try
                {
                    if (_LogoBitmap == null)
                    {
                        _LogoBitmap = AppPackage?.LogoBitmap;
                        if (_LogoBitmap == null)
                        {
                            _LogoBitmap = AppIcon.GetIcon("pack://application:,,,/;component/Resources/placeholders/install-neutral.ico");
                        }
                    }
                }
                catch
                {
                }
                return _LogoBitmap;
            }
        }

        // Theme-adapted icon for the row, computed once and cached.
        private ImageSource? _iconSource;
        /// <summary>
        /// Separate from _iconSource because a computed icon may legitimately be null, and null
        /// must not cause recomputation on every read.
        /// </summary>
        private bool _iconSourceComputed;
        public ImageSource? IconSource
        {
            get
            {
                if (!_iconSourceComputed)
                {
                    // Set before computing, so even a null result is cached until
                    // RefreshIconSource resets the flag.
                    _iconSourceComputed = true;

                    // On a light surface the light variant of the unplated logo is preferred.
                    BitmapImage? source = MainWindow.IsDarkSurface ? AppPackage?.UnplatedLogoBitmap : AppPackage?.LightUnplatedLogoBitmap ?? AppPackage?.UnplatedLogoBitmap;
                    // Falls back to the plated logo when no unplated logo exists; the theme at
                    // this first read decides the coloring.
                    _iconSource = AdaptIconToCardTheme(source ?? LogoBitmap);
                }
                return _iconSource;
            }
        }

        // Recomputes the icon with the current theme (called after changing card background).
        public void RefreshIconSource()
        {
            // Clearing the flag and raising the change makes the binding read IconSource again
            // with the current theme.
            _iconSourceComputed = false;
            RaisePropertyChanged(nameof(IconSource));
        }

        // Keeps neutral (grayscale) icons visible against the card background: on a light surface bright neutral icons are darkened, on a dark surface dark neutral icons are lightened. Only the color channels change, the alpha channel is kept.
        private static ImageSource? AdaptIconToCardTheme(BitmapSource? raw)
        {
            // Any early return or failure below hands back the original image unchanged.
            if (raw == null)
                return raw;

            try
            {
                bool dark = MainWindow.IsDarkSurface;
                // Converting to Bgra32 guarantees 4 bytes per pixel in a fixed order, which the
                // stride and index arithmetic below rely on.
                BitmapSource source = raw.Format == System.Windows.Media.PixelFormats.Bgra32
                    ? raw
                    : new FormatConvertedBitmap(raw, System.Windows.Media.PixelFormats.Bgra32, null, 0);

                int width = source.PixelWidth;
                int height = source.PixelHeight;
                if (width <= 0 || height <= 0)
                    return raw;

                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                source.CopyPixels(pixels, stride, 0);

                double luminanceSum = 0;
                long count = 0;
                double maxSaturation = 0;
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte a = pixels[i + 3];
                    if (a < 40)
                        continue; // transparent pixels are not included in analysis

                    // Pixels are BGRA: B=i, G=i+1, R=i+2.
                    double b = pixels[i], rr = pixels[i + 1], rrr = pixels[i + 2];
                    // Luma with the BT.601 weights (0.299 R, 0.587 G, 0.114 B), scaled to 0..1;
                    // note rrr is red and rr is green. A white pixel gives 1.0.
                    double luminance = (0.299 * rrr + 0.587 * rr + 0.114 * b) / 255.0;
                    luminanceSum += luminance;
                    count++;

                    double max = Math.Max(rrr, Math.Max(rr, b));
                    double min = Math.Min(rrr, Math.Min(rr, b));
                    // Example: R=200, G=100, B=100 gives (200-100)/200 = 0.5, far above the 0.15
                    // limit, so that icon counts as colored and stays untouched.
                    double saturation = max <= 0 ? 0 : (max - min) / max; // HSV saturation
                    if (saturation > maxSaturation)
                        maxSaturation = saturation;
                }

                // An icon with no pixel at alpha 40 or more has nothing to judge.
                if (count == 0)
                    return raw;

                double averageLuminance = luminanceSum / count;
                // Only icons whose most saturated pixel stays under 0.15 count as neutral; one
                // strongly colored pixel keeps the original.
                bool neutralOnly = maxSaturation < 0.15;
                // Example: an all-white icon on a light surface has average luminance 1.0 > 0.6
                // and is darkened; a mid-grey icon at 0.5 is left alone on either surface.
                bool darkSurface = !dark && neutralOnly && averageLuminance > 0.6;
                bool brightSurface = dark && neutralOnly && averageLuminance < 0.4;
                if (!darkSurface && !brightSurface) // nothing for acceptable icons
                    return raw;

                byte gray;
                if (darkSurface)
                {
                    gray = 32; // near-black
                }
                else
                {
                    gray = 236; // near-white
                }

                // Every pixel's color is set to the same gray while alpha is untouched, so the
                // icon keeps its shape and edge smoothing.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = gray;
                }

                // Some bitmaps report a DPI of 0; 96 keeps the output at its pixel size.
                double dpiX = source.DpiX > 0 ? source.DpiX : 96;
                double dpiY = source.DpiY > 0 ? source.DpiY : 96;
                WriteableBitmap result = new WriteableBitmap(width, height, dpiX, dpiY, System.Windows.Media.PixelFormats.Bgra32, null);
                result.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, stride, 0);
                // Freezing makes the bitmap immutable, so it can be shared across threads and
                // rendered without change tracking.
                result.Freeze();
                return result;
            }
            catch
            {
                return raw;
            }
        }
        /// <summary>
        /// Each install and uninstall overload passes through to the model and does nothing when no
        /// model is set.
        /// </summary>
        public void Install()
        {
            AppPackage?.Install();
        }

        public void Install(MelsaRa.AppBuster.LibEngine.Elevation.IElevationService? elevationService, IProgress<AppActionProgress>? progress = null)
        {
            AppPackage?.Install(elevationService, progress);
        }

        public void Uninstall(AppPackage.RemovalType removalType)
        {
            AppPackage?.Uninstall(removalType);
        }

        public void Uninstall(AppPackage.RemovalType removalType, MelsaRa.AppBuster.LibEngine.Elevation.IElevationService? elevationService, IProgress<AppActionProgress>? progress = null)
        {
            AppPackage?.Uninstall(removalType, elevationService, progress);
        }

        /// <summary>
        /// Wraps each match in &lt;hl&gt;...&lt;/hl&gt;, keeping the original casing of the matched
        /// text. Example: text "Photos App", search "app" finds index 7 in the lowercased text and
        /// gives "Photos &lt;hl&gt;App&lt;/hl&gt;". The search term itself is not lowercased here.
        /// </summary>
        private string HighlightText(string? text, string search)
        {
            if (text == null || string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
                return text ?? string.Empty;

            // Wraps each match in an "hl" tag
            string? NewText = string.Empty;
            int i;
            while ((i = text.ToLower().IndexOf(search)) != -1)
            {
                NewText += text.Substring(0, i);

                NewText += "<hl>";
                NewText += text.Substring(i, search.Length);
                NewText += "</hl>";

                // Continues after the match, so matches never overlap and the loop ends once no
                // match remains.
                text = text.Substring((i + search.Length));
            }
            NewText += text;

            return NewText;
        }
    }
}
