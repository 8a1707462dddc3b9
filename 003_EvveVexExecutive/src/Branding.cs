/*
 * Picks, once per process, which branded set of embedded resources the program's text and images
 * come from, then serves those entries through static properties. The static constructor reads a
 * configuration value from the local-machine registry and hands it to Init. Init calls
 * SetBrandingString to map the value to a resource base name and record the matching BrandingType,
 * then builds the shared ResourceManager. Every property then reads from that one manager by a key
 * equal to its own name. The choice therefore holds until the process restarts, and a missing or
 * unrecognised value selects the default branding.
 */
using Microsoft.Win32;
using System.Resources;
using System;
using System.Reflection;
using System.Drawing;

namespace EvveVex.Executive
{
    public class Branding
    {
        private const string BASE_REG_KEY_NAME = @"Software\EvveVex\Branding";
        /// <summary>
        /// Shared by every property getter and assigned only in Init, which runs once from the
        /// static constructor.
        /// </summary>
        private static ResourceManager ResourceManager;

        /// <summary>
        /// The first member is the default for unrecognised configuration and is also the enum's
        /// zero value.
        /// </summary>
        public enum BrandingType
        {
            EvveVex,
            CALLEBEX,
            Evritra
        }

        /// <summary>
        /// Written only as a side effect of SetBrandingString. Because the class has an explicit
        /// static constructor, the first read of this field runs that constructor, so readers see
        /// the configured value. Assigning the field later does not rebind ResourceManager, which
        /// stays on the set chosen at startup.
        /// </summary>
        public static BrandingType CompanyBranding;

        static Branding()
        {
            // OpenSubKey opens read-only and returns null when the key is absent. A using block
            // accepts a null reference, and the key is disposed as soon as the value has been
            // read.
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(BASE_REG_KEY_NAME))
            {
                string productResourceConfig = string.Empty;
                if (regKey != null)
                {
                    // GetValue returns null when the value name is missing, and SetBrandingString
                    // treats that like an unknown value. A value of a non-string registry type
                    // makes this cast throw inside the static constructor, so every later access
                    // to Branding throws TypeInitializationException.
                    productResourceConfig = (string)regKey.GetValue("ProductResourceConfig");
                }

                // Runs even when the key is absent, passing the empty string, so a default
                // resource set is still loaded.
                Init(productResourceConfig);
            }
        }

        /// <summary>
        /// Returns the resource base name and sets CompanyBranding as a side effect, so the two
        /// always agree. Lower-casing makes the match case-insensitive, so an upper-case identifier
        /// in the registry selects the same branding.
        /// </summary>
        private static string SetBrandingString(string productResourceConfig)
        {
            if (productResourceConfig != null)
            {
                switch (productResourceConfig.ToLower())
                {
                    case "cb41c2da-a026-465c-b887-cc8770d0d877":
                        {
                            CompanyBranding = BrandingType.Evritra;
                            return "EvritraBranding";
                        }
                    case "4a126b76-678f-4fdd-a7d3-2358d963081a":
                        {
                            CompanyBranding = BrandingType.CALLEBEX;
                            return "CallebexBranding";
                        }
                }
            }
            // Reached for null, empty or unmatched input. For example, the empty string from a
            // missing registry key yields the first enum member and the same base name that the
            // EvvevexBranding class loads.
            CompanyBranding = BrandingType.EvveVex;
            return "EvvevexBranding";
        }

        /// <summary>
        /// Called only from the static constructor. A second call would replace the manager that
        /// every property reads.
        /// </summary>
        private static void Init(string productResourceConfig)
        {
            // The name must equal an embedded resource base name in this assembly, e.g.
            // "EvveVex.Executive.EvritraBranding". Construction does not check it. A mismatch
            // only surfaces as MissingManifestResourceException on the first lookup.
            var resName = "EvveVex.Executive." + SetBrandingString(productResourceConfig);
            ResourceManager = new ResourceManager(resName, typeof(Branding).Assembly);
        }

        public static string CompanyConsoleDescriptor
        {
            // GetString without a culture looks up the current thread's UI culture, falling back
            // to the neutral resources. Each key matches its property's name, so renaming only one
            // side breaks the lookup.
            get { return ResourceManager.GetString("CompanyConsoleDescriptor"); }
        }

        public static string CompanyDiskName
        {
            get { return ResourceManager.GetString("CompanyDiskName"); }
        }

        public static string CompanyDiskNamePlural
        {
            get { return ResourceManager.GetString("CompanyDiskNamePlural"); }
        }

        public static string CompanyLivePerformanceLink
        {
            get { return ResourceManager.GetString("CompanyLivePerformanceLink"); }
        }

        public static string CompanyManualLicenseActivation
        {
            get { return ResourceManager.GetString("CompanyManualLicenseActivation"); }
        }

        public static string CompanyName
        {
            get { return ResourceManager.GetString("CompanyName"); }
        }

        public static string CompanyNameInformal
        {
            get { return ResourceManager.GetString("CompanyNameInformal"); }
        }

        public static string CompanyOrdersEmail
        {
            get { return ResourceManager.GetString("CompanyOrdersEmail"); }
        }

        public static string CompanyServerName
        {
            get { return ResourceManager.GetString("CompanyServerName"); }
        }

        public static string CompanyServerNamePlural
        {
            get { return ResourceManager.GetString("CompanyServerNamePlural"); }
        }

        public static string CompanyServerNameSingularOrPlural
        {
            get { return ResourceManager.GetString("CompanyServerNameSingularOrPlural"); }
        }

        public static string CompanyVolumeName
        {
            get { return ResourceManager.GetString("CompanyVolumeName"); }
        }

        public static string DefaultNamespace
        {
            get { return ResourceManager.GetString("DefaultNamespace"); }
        }

        public static string ExecutiveServiceName
        {
            get { return ResourceManager.GetString("ExecutiveServiceName"); }
        }

        public static string LocalHelpFileDefault
        {
            get { return ResourceManager.GetString("LocalHelpFileDefault"); }
        }

        public static string ProductActivationHelpLink
        {
            get { return ResourceManager.GetString("ProductActivationHelpLink"); }
        }

        public static string ProductName
        {
            get { return ResourceManager.GetString("ProductName"); }
        }

        public static string ProductNameInformal
        {
            get { return ResourceManager.GetString("ProductNameInformal"); }
        }

        public static string ProductWebHelpLink
        {
            get { return ResourceManager.GetString("ProductWebHelpLink"); }
        }

        public static string ProductWebHelpLinkTopic
        {
            get { return ResourceManager.GetString("ProductWebHelpLinkTopic"); }
        }

        public static string SplashScreenCopyright
        {
            get { return ResourceManager.GetString("SplashScreenCopyright"); }
        }

        public static string VirtualSanName
        {
            get { return ResourceManager.GetString("VirtualSanName"); }
        }

        public static string VssHardwareProviderName
        {
            get { return ResourceManager.GetString("VssHardwareProviderName"); }
        }

        public static string ProductVersion
        {
            get { return ResourceManager.GetString("ProductVersion"); }
        }

        public static string PerfmonTitle
        {
            get { return ResourceManager.GetString("PerfmonTitle"); }
        }

        public static string PerfmonDescription
        {
            get { return ResourceManager.GetString("PerfmonDescription"); }
        }

        public static Icon PerfmonIcon
        {
            // GetObject returns object. The cast passes a null result through but throws
            // InvalidCastException if the stored entry has another type. The image properties
            // below follow the same pattern.
            get { return (Icon)ResourceManager.GetObject("PerfmonIcon"); }
        }
        public static Icon VdiIcon
        {
            get { return (Icon)ResourceManager.GetObject("VdiIcon"); }
        }
        public static Icon DcsIcon
        {
            get { return (Icon)ResourceManager.GetObject("DcsIcon"); }
        }
        public static Icon DcsMainIcon
        {
            get { return (Icon)ResourceManager.GetObject("DcsMainIcon"); }
        }
        public static Icon Deduplication
        {
            get { return (Icon)ResourceManager.GetObject("Deduplication"); }
        }
        /// <summary>
        /// Cast to Bitmap rather than Icon, so this entry and the two after it must hold bitmaps.
        /// </summary>
        public static Bitmap SymphonyAbout
        {
            get { return (Bitmap)ResourceManager.GetObject("SymphonyAbout"); }
        }
        public static Bitmap SymphonySplash
        {
            get { return (Bitmap)ResourceManager.GetObject("SymphonySplash"); }
        }
        public static Bitmap RibbonIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("RibbonIcon"); }
        }
    }
}
