/*
 * Builds the ordered list of detail fields shown for an item. Each entry pairs a key with its enum
 * name and a localized label from the resource manager. Separator entries mark group boundaries
 * and carry no name or label. The lookup methods search the list from the start and use the first
 * entry that matches.
 */
using System.Collections.Generic;
using System.Resources;

namespace MelsaRa.AppBuster.WinApp.Logic
{
	public class ProfileItems : List<ProfileItem>
	{
		/// <summary>
		/// IsSeparator(string) compares against this value, so changing it changes which string
		/// GetKeyByName treats as a separator.
		/// </summary>
		public static string Separator = "-";

		public static bool IsSeparator(ProfileItemKey element) => element == ProfileItemKey.Separator;

		public static bool IsSeparator(string element) => element == ProfileItems.Separator;

		/// <summary>
		/// Case-insensitive, so "displayname" returns DisplayName. The name must be present in the
		/// list: otherwise Find yields null and reading Key throws NullReferenceException.
		/// </summary>
		public ProfileItemKey GetKeyByName(string name)
		{
			if (IsSeparator(name))
			{
				// Separator entries have a null Name, so this sets name to null.
				// string.Compare(null, null, true) is 0, so Find stops at the first separator and
				// the method returns Separator.
				name = this.GetName(ProfileItemKey.Separator);
			}

			return this.Find(x => string.Compare(x.Name, name, true) == 0).Key;
		}

		/// <summary>
		/// Returns null for a key not in the list, and also for Separator, whose Name is never set.
		/// </summary>
		public string GetName(ProfileItemKey key)
		{
			return this.Find(x => x.Key == key)?.Name;
		}

		public string GetLabel(ProfileItemKey key)
		{
			return this.Find(x => x.Key == key)?.Label;
		}

		/// <summary>
		/// Insertion order is display order. Separator is added several times, and only the first
		/// copy is ever found by key.
		/// </summary>
		public ProfileItems(ResourceManager resourceManager)
		{
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.DisplayName));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.RecommendationReasonText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.VersionText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.ComponentTypeText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.InstalledDateText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.PlatformText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Publisher));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.FileSizeAppText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.FileSizeDataText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.TotalSizeText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.InstalledLocation));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.PackageFamilyNameText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.PackageFullNameText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.InstallerTypeText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.ProductCodeText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.UninstallCommandText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.WebsiteText));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

			this.Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedFriendlyName));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedOriginalName));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedVendorProductFamily));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedLikelyPurpose));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedConfidence));
			this.Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedDescription));
		}

	}

	public class ProfileItem
	{
		public ProfileItemKey Key { get; set; }
		public string Name { get; set; }
		public string Label { get; set; }

		public ProfileItem(ResourceManager resourceManager, ProfileItemKey key)
		{
			this.Key = key;

			// Separators skip the resource lookup, which leaves Name and Label null; GetKeyByName
			// relies on that null. For other keys the label resource is "Details_" plus the enum
			// name, so VersionText reads "Details_VersionText". ResourceManager.GetString returns
			// null when that resource is missing.
			if (this.Key != ProfileItemKey.Separator)
			{
				this.Name = System.Enum.GetName(typeof(ProfileItemKey), key);
				this.Label = resourceManager.GetString(@"Details_" + this.Name);
			}
		}
	}
}
