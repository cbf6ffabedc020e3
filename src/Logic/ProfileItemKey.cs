/*
 * Identifies each row of an app's detail profile: a separator, general and size fields, package
 * and installer details, and descriptive fields for orphaned apps.
 */
using MelsaRa.AppBuster.WinApp.Properties;

namespace MelsaRa.AppBuster.WinApp.Logic;

public enum ProfileItemKey
{
  Separator,
  DisplayName,
  RecommendationReasonText,
  VersionText,
  ComponentTypeText,
  PlatformText,
  Publisher,
  InstalledDateText,
  FileSizeAppText,
  FileSizeDataText,
  TotalSizeText,
  InstalledLocation,
  PackageFamilyNameText,
  PackageFullNameText,
  InstallerTypeText,
  ProductCodeText,
  UninstallCommandText,
  WebsiteText,
  OrphanedFriendlyName,
  OrphanedOriginalName,
  OrphanedVendorProductFamily,
  OrphanedLikelyPurpose,
  OrphanedConfidence,
  OrphanedDescription,
}
