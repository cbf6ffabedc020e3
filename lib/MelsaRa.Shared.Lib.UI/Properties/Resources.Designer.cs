namespace MelsaRa.Shared.Lib.UI.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.Shared.Lib.UI.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string About_CheckForUpdates {
            get {
                return ResourceManager.GetString("About_CheckForUpdates", resourceCulture);
            }
        }
        
        public static string About_Checking {
            get {
                return ResourceManager.GetString("About_Checking", resourceCulture);
            }
        }
        
        public static string About_CopySupportText {
            get {
                return ResourceManager.GetString("About_CopySupportText", resourceCulture);
            }
        }
        
        public static string About_EULA {
            get {
                return ResourceManager.GetString("About_EULA", resourceCulture);
            }
        }
        
        public static string About_HomePage {
            get {
                return ResourceManager.GetString("About_HomePage", resourceCulture);
            }
        }
        
        public static string About_License {
            get {
                return ResourceManager.GetString("About_License", resourceCulture);
            }
        }
        
        public static string About_License_Invalid {
            get {
                return ResourceManager.GetString("About_License_Invalid", resourceCulture);
            }
        }
        
        public static string About_License_Public {
            get {
                return ResourceManager.GetString("About_License_Public", resourceCulture);
            }
        }
        
        public static string About_License_Valid {
            get {
                return ResourceManager.GetString("About_License_Valid", resourceCulture);
            }
        }
        
        public static string About_Logging {
            get {
                return ResourceManager.GetString("About_Logging", resourceCulture);
            }
        }
        
        public static string About_SharedTool {
            get {
                return ResourceManager.GetString("About_SharedTool", resourceCulture);
            }
        }
        
        public static string About_Status {
            get {
                return ResourceManager.GetString("About_Status", resourceCulture);
            }
        }
        
        public static string About_Status_BlueCon {
            get {
                return ResourceManager.GetString("About_Status_BlueCon", resourceCulture);
            }
        }
        
        public static string About_Status_Fortress {
            get {
                return ResourceManager.GetString("About_Status_Fortress", resourceCulture);
            }
        }
        
        public static string About_Status_Installed {
            get {
                return ResourceManager.GetString("About_Status_Installed", resourceCulture);
            }
        }
        
        public static string About_Status_Portable {
            get {
                return ResourceManager.GetString("About_Status_Portable", resourceCulture);
            }
        }
        
        public static string About_SupportTextCopied {
            get {
                return ResourceManager.GetString("About_SupportTextCopied", resourceCulture);
            }
        }
        
        public static string About_Title {
            get {
                return ResourceManager.GetString("About_Title", resourceCulture);
            }
        }
        
        public static string About_Update {
            get {
                return ResourceManager.GetString("About_Update", resourceCulture);
            }
        }
        
        public static string About_Update_NewVersionAvailable {
            get {
                return ResourceManager.GetString("About_Update_NewVersionAvailable", resourceCulture);
            }
        }
        
        public static string About_Update_Unknown {
            get {
                return ResourceManager.GetString("About_Update_Unknown", resourceCulture);
            }
        }
        
        public static string About_Update_UpToDate {
            get {
                return ResourceManager.GetString("About_Update_UpToDate", resourceCulture);
            }
        }
        
        public static string About_Update_UpdateCheckFailed {
            get {
                return ResourceManager.GetString("About_Update_UpdateCheckFailed", resourceCulture);
            }
        }
        
        public static string About_Update_UpdateSucceeded {
            get {
                return ResourceManager.GetString("About_Update_UpdateSucceeded", resourceCulture);
            }
        }
        
        public static string About_Version {
            get {
                return ResourceManager.GetString("About_Version", resourceCulture);
            }
        }
        
        public static string About_WindowsVersion {
            get {
                return ResourceManager.GetString("About_WindowsVersion", resourceCulture);
            }
        }
        
        public static string Button_Cancel {
            get {
                return ResourceManager.GetString("Button_Cancel", resourceCulture);
            }
        }
        
        public static string Button_Close {
            get {
                return ResourceManager.GetString("Button_Close", resourceCulture);
            }
        }
        
        public static string Button_No {
            get {
                return ResourceManager.GetString("Button_No", resourceCulture);
            }
        }
        
        public static string Button_OK {
            get {
                return ResourceManager.GetString("Button_OK", resourceCulture);
            }
        }
        
        public static string Button_Yes {
            get {
                return ResourceManager.GetString("Button_Yes", resourceCulture);
            }
        }
        
        public static string Clipboard_Error {
            get {
                return ResourceManager.GetString("Clipboard_Error", resourceCulture);
            }
        }
        
        public static string Filter_Placeholder {
            get {
                return ResourceManager.GetString("Filter_Placeholder", resourceCulture);
            }
        }
        
        public static string Filter_Reset {
            get {
                return ResourceManager.GetString("Filter_Reset", resourceCulture);
            }
        }
        
        public static string Filter_Stop {
            get {
                return ResourceManager.GetString("Filter_Stop", resourceCulture);
            }
        }
        
        public static string SRP_Text {
            get {
                return ResourceManager.GetString("SRP_Text", resourceCulture);
            }
        }
        
        public static string SRP_Title {
            get {
                return ResourceManager.GetString("SRP_Title", resourceCulture);
            }
        }
        
        public static string Settings_AvailableVersion {
            get {
                return ResourceManager.GetString("Settings_AvailableVersion", resourceCulture);
            }
        }
        
        public static string Settings_CheckNow {
            get {
                return ResourceManager.GetString("Settings_CheckNow", resourceCulture);
            }
        }
        
        public static string Settings_CheckingNow {
            get {
                return ResourceManager.GetString("Settings_CheckingNow", resourceCulture);
            }
        }
        
        public static string Settings_General {
            get {
                return ResourceManager.GetString("Settings_General", resourceCulture);
            }
        }
        
        public static string Settings_HostedNote {
            get {
                return ResourceManager.GetString("Settings_HostedNote", resourceCulture);
            }
        }
        
        public static string Settings_Language {
            get {
                return ResourceManager.GetString("Settings_Language", resourceCulture);
            }
        }
        
        public static string Settings_LastCheck {
            get {
                return ResourceManager.GetString("Settings_LastCheck", resourceCulture);
            }
        }
        
        public static string Settings_LastCheck_Never {
            get {
                return ResourceManager.GetString("Settings_LastCheck_Never", resourceCulture);
            }
        }
        
        public static string Settings_Log {
            get {
                return ResourceManager.GetString("Settings_Log", resourceCulture);
            }
        }
        
        public static string Settings_LogEnabled {
            get {
                return ResourceManager.GetString("Settings_LogEnabled", resourceCulture);
            }
        }
        
        public static string Settings_LogExplain {
            get {
                return ResourceManager.GetString("Settings_LogExplain", resourceCulture);
            }
        }
        
        public static string Settings_NoUpdate {
            get {
                return ResourceManager.GetString("Settings_NoUpdate", resourceCulture);
            }
        }
        
        public static string Settings_Title {
            get {
                return ResourceManager.GetString("Settings_Title", resourceCulture);
            }
        }
        
        public static string Settings_UpdateCheckEnabled {
            get {
                return ResourceManager.GetString("Settings_UpdateCheckEnabled", resourceCulture);
            }
        }
        
        public static string Settings_Updates {
            get {
                return ResourceManager.GetString("Settings_Updates", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode {
            get {
                return ResourceManager.GetString("Settings_ViewMode", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode_Dark {
            get {
                return ResourceManager.GetString("Settings_ViewMode_Dark", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode_FollowSystem {
            get {
                return ResourceManager.GetString("Settings_ViewMode_FollowSystem", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode_FollowSystemInverted {
            get {
                return ResourceManager.GetString("Settings_ViewMode_FollowSystemInverted", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode_HighContrastBlack {
            get {
                return ResourceManager.GetString("Settings_ViewMode_HighContrastBlack", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode_HighContrastWhite {
            get {
                return ResourceManager.GetString("Settings_ViewMode_HighContrastWhite", resourceCulture);
            }
        }
        
        public static string Settings_ViewMode_Light {
            get {
                return ResourceManager.GetString("Settings_ViewMode_Light", resourceCulture);
            }
        }
        
        public static string Title_Administrator {
            get {
                return ResourceManager.GetString("Title_Administrator", resourceCulture);
            }
        }
        
        public static string WindowsVersion_Codename {
            get {
                return ResourceManager.GetString("WindowsVersion_Codename", resourceCulture);
            }
        }
        
        public static string WindowsVersion_Edition {
            get {
                return ResourceManager.GetString("WindowsVersion_Edition", resourceCulture);
            }
        }
        
        public static string WindowsVersion_OSBuild {
            get {
                return ResourceManager.GetString("WindowsVersion_OSBuild", resourceCulture);
            }
        }
        
        public static string WindowsVersion_SystemType {
            get {
                return ResourceManager.GetString("WindowsVersion_SystemType", resourceCulture);
            }
        }
        
        public static string WindowsVersion_Version {
            get {
                return ResourceManager.GetString("WindowsVersion_Version", resourceCulture);
            }
        }
    }
}
