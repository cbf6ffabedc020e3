using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.AppBuster.WinApp;

/// <summary>
/// Module initializer installing the project's CustomResourceManager (located in its satellite assembly)
/// at application start, before any <c>MelsaRa.Shared.Res_*::Resource_Generated.ResourceManager</c> is first touched.
/// </summary>
internal static class CustomResourceManagerInstaller
{
    /// <summary>
    /// Runs when the module loads, before any of its code, so the first resource lookup already
    /// sees the installed manager.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Install()
    {
        CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
    }
}
