namespace MelsaRa.Shared.Lib.Products.Properties {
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.Shared.Lib.Products.Properties.Resources", typeof(Resources).Assembly);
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
        
        public static string AppUpdate_Available {
            get {
                return ResourceManager.GetString("AppUpdate_Available", resourceCulture);
            }
        }
        
        public static string AppUpdate_Checking {
            get {
                return ResourceManager.GetString("AppUpdate_Checking", resourceCulture);
            }
        }
        
        public static string AppUpdate_Dismiss {
            get {
                return ResourceManager.GetString("AppUpdate_Dismiss", resourceCulture);
            }
        }
        
        public static string AppUpdate_Download {
            get {
                return ResourceManager.GetString("AppUpdate_Download", resourceCulture);
            }
        }
        
        public static string AppUpdate_Error_BadData {
            get {
                return ResourceManager.GetString("AppUpdate_Error_BadData", resourceCulture);
            }
        }
        
        public static string AppUpdate_Error_Unreachable {
            get {
                return ResourceManager.GetString("AppUpdate_Error_Unreachable", resourceCulture);
            }
        }
        
        public static string AppUpdate_Failed {
            get {
                return ResourceManager.GetString("AppUpdate_Failed", resourceCulture);
            }
        }
        
        public static string AppUpdate_FailedWith {
            get {
                return ResourceManager.GetString("AppUpdate_FailedWith", resourceCulture);
            }
        }
        
        public static string AppUpdate_Install {
            get {
                return ResourceManager.GetString("AppUpdate_Install", resourceCulture);
            }
        }
        
        public static string AppUpdate_Installing {
            get {
                return ResourceManager.GetString("AppUpdate_Installing", resourceCulture);
            }
        }
        
        public static string AppUpdate_UpToDate {
            get {
                return ResourceManager.GetString("AppUpdate_UpToDate", resourceCulture);
            }
        }
        
        public static string ProductCards_Browse_Description {
            get {
                return ResourceManager.GetString("ProductCards_Browse_Description", resourceCulture);
            }
        }
        
        public static string ProductCards_Browse_Title {
            get {
                return ResourceManager.GetString("ProductCards_Browse_Title", resourceCulture);
            }
        }
        
        public static string ProductCards_Close {
            get {
                return ResourceManager.GetString("ProductCards_Close", resourceCulture);
            }
        }
        
        public static string ProductCards_Description {
            get {
                return ResourceManager.GetString("ProductCards_Description", resourceCulture);
            }
        }
        
        public static string ProductCards_DoNotShowAgain {
            get {
                return ResourceManager.GetString("ProductCards_DoNotShowAgain", resourceCulture);
            }
        }
        
        public static string ProductCards_Featured {
            get {
                return ResourceManager.GetString("ProductCards_Featured", resourceCulture);
            }
        }
        
        public static string ProductCards_Newsletter {
            get {
                return ResourceManager.GetString("ProductCards_Newsletter", resourceCulture);
            }
        }
        
        public static string ProductCards_NewsletterSubscribed {
            get {
                return ResourceManager.GetString("ProductCards_NewsletterSubscribed", resourceCulture);
            }
        }
        
        public static string ProductCards_Open {
            get {
                return ResourceManager.GetString("ProductCards_Open", resourceCulture);
            }
        }
        
        public static string ProductCards_Title {
            get {
                return ResourceManager.GetString("ProductCards_Title", resourceCulture);
            }
        }
        
        public static string ProductCards_YouUse {
            get {
                return ResourceManager.GetString("ProductCards_YouUse", resourceCulture);
            }
        }
        
        public static string Product_AppBuster {
            get {
                return ResourceManager.GetString("Product_AppBuster", resourceCulture);
            }
        }
        
        public static string Product_Defrag {
            get {
                return ResourceManager.GetString("Product_Defrag", resourceCulture);
            }
        }
        
        public static string Product_DiskImage {
            get {
                return ResourceManager.GetString("Product_DiskImage", resourceCulture);
            }
        }
        
        public static string Product_DiskRecovery {
            get {
                return ResourceManager.GetString("Product_DiskRecovery", resourceCulture);
            }
        }
        
        public static string Product_SafeErase {
            get {
                return ResourceManager.GetString("Product_SafeErase", resourceCulture);
            }
        }
        
        public static string Product_ShutUp10 {
            get {
                return ResourceManager.GetString("Product_ShutUp10", resourceCulture);
            }
        }
        
        public static string Product_Syspectr {
            get {
                return ResourceManager.GetString("Product_Syspectr", resourceCulture);
            }
        }
        
        public static string ToolPrompt_Update {
            get {
                return ResourceManager.GetString("ToolPrompt_Update", resourceCulture);
            }
        }
    }
}
