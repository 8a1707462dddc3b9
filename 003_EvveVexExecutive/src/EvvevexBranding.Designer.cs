namespace EvveVex.Executive {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class EvvevexBranding {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal EvvevexBranding() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EvveVex.Executive.EvvevexBranding", typeof(EvvevexBranding).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string CompanyConsoleDescriptor {
            get {
                return ResourceManager.GetString("CompanyConsoleDescriptor", resourceCulture);
            }
        }
        
        public static string CompanyDiskName {
            get {
                return ResourceManager.GetString("CompanyDiskName", resourceCulture);
            }
        }
        
        public static string CompanyDiskNamePlural {
            get {
                return ResourceManager.GetString("CompanyDiskNamePlural", resourceCulture);
            }
        }
        
        public static string CompanyLivePerformanceLink {
            get {
                return ResourceManager.GetString("CompanyLivePerformanceLink", resourceCulture);
            }
        }
        
        public static string CompanyManualLicenseActivation {
            get {
                return ResourceManager.GetString("CompanyManualLicenseActivation", resourceCulture);
            }
        }
        
        public static string CompanyName {
            get {
                return ResourceManager.GetString("CompanyName", resourceCulture);
            }
        }
        
        public static string CompanyNameInformal {
            get {
                return ResourceManager.GetString("CompanyNameInformal", resourceCulture);
            }
        }
        
        public static string CompanyOrdersEmail {
            get {
                return ResourceManager.GetString("CompanyOrdersEmail", resourceCulture);
            }
        }
        
        public static string CompanyServerName {
            get {
                return ResourceManager.GetString("CompanyServerName", resourceCulture);
            }
        }
        
        public static string CompanyServerNamePlural {
            get {
                return ResourceManager.GetString("CompanyServerNamePlural", resourceCulture);
            }
        }
        
        public static string CompanyServerNameSingularOrPlural {
            get {
                return ResourceManager.GetString("CompanyServerNameSingularOrPlural", resourceCulture);
            }
        }
        
        public static string CompanyVolumeName {
            get {
                return ResourceManager.GetString("CompanyVolumeName", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon DcsIcon {
            get {
                object obj = ResourceManager.GetObject("DcsIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static System.Drawing.Icon DcsMainIcon {
            get {
                object obj = ResourceManager.GetObject("DcsMainIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static System.Drawing.Icon Deduplication {
            get {
                object obj = ResourceManager.GetObject("Deduplication", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string DefaultNamespace {
            get {
                return ResourceManager.GetString("DefaultNamespace", resourceCulture);
            }
        }
        
        public static string ExecutiveServiceName {
            get {
                return ResourceManager.GetString("ExecutiveServiceName", resourceCulture);
            }
        }
        
        public static string LocalHelpFileDefault {
            get {
                return ResourceManager.GetString("LocalHelpFileDefault", resourceCulture);
            }
        }
        
        public static string PerfmonDescription {
            get {
                return ResourceManager.GetString("PerfmonDescription", resourceCulture);
            }
        }
        
        public static System.Drawing.Icon PerfmonIcon {
            get {
                object obj = ResourceManager.GetObject("PerfmonIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string PerfmonTitle {
            get {
                return ResourceManager.GetString("PerfmonTitle", resourceCulture);
            }
        }
        
        public static string ProductActivationHelpLink {
            get {
                return ResourceManager.GetString("ProductActivationHelpLink", resourceCulture);
            }
        }
        
        public static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        public static string ProductNameInformal {
            get {
                return ResourceManager.GetString("ProductNameInformal", resourceCulture);
            }
        }
        
        public static string ProductWebHelpLink {
            get {
                return ResourceManager.GetString("ProductWebHelpLink", resourceCulture);
            }
        }
        
        public static string ProductWebHelpLinkTopic {
            get {
                return ResourceManager.GetString("ProductWebHelpLinkTopic", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap RibbonIcon {
            get {
                object obj = ResourceManager.GetObject("RibbonIcon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string SplashScreenCopyright {
            get {
                return ResourceManager.GetString("SplashScreenCopyright", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap SymphonyAbout {
            get {
                object obj = ResourceManager.GetObject("SymphonyAbout", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap SymphonySplash {
            get {
                object obj = ResourceManager.GetObject("SymphonySplash", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Icon VdiIcon {
            get {
                object obj = ResourceManager.GetObject("VdiIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        public static string VirtualSanName {
            get {
                return ResourceManager.GetString("VirtualSanName", resourceCulture);
            }
        }
        
        public static string VssHardwareProviderName {
            get {
                return ResourceManager.GetString("VssHardwareProviderName", resourceCulture);
            }
        }
    }
}
