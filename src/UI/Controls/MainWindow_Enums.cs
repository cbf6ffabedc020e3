/*
 * Column, layout and smart-filter choices for the main app list; user settings store
 * AppListViewMode.
 */
namespace MelsaRa.AppBuster.WinApp.UI.Controls;

public enum AppColumn { Name, Version, WingetUpdate, Recommendation, Publisher, InstalledDate, Status, InstalledFor, Size, Type }
public enum AppListViewMode { Card, Details, List }
public enum SmartView { All, UpdatesAvailable, RecommendedRemoval, RecentlyInstalled, NewlyDiscovered, Hidden, Orphaned, Defect, System, Framework }
