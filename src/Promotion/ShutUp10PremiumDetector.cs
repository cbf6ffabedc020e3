using MelsaRa.AppBuster.WinApp.Promotion;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Detects whether ShutUp10 Premium is installed on this system.
/// </summary>
public static class ShutUp10PremiumDetector
{
	/// <summary>
	/// Detects whether ShutUp10 Premium is installed using the provided detection function.
	/// </summary>
	public static bool IsInstalled(Func<MsiInstallationService.InstalledProduct?> detectInstalledProduct)
	{
		// Any exception from the detection function counts as not installed.
		try
		{
			return detectInstalledProduct() != null;
		}
		catch
		{
			return false;
		}
	}
}
