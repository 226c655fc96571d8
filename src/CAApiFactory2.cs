using System;
using System.Configuration;

namespace Bentley.Connect.Advisor.Api2
{
    /// <summary>
    /// Product settings of API version 2, set by the host program before it wraps the API.
    /// </summary>
    public static class CAApiFactory
    {
        /// <summary>
        /// -1 until the host sets it; the wrapper refuses an unset ProductId.
        /// </summary>
        public static int ProductId { get; set; } = -1;

        public static string ProductBeCommunitiesUrlBuddi { get; set; }

        public static string ProductGenerationName { get; set; }

        public static string ProductYoutubeChannelName { get; set; }

        public static string UICultureInfo { get; set; }

        public static string ReleaseLabel { get; set; }

        public static string ProductDocumentationDirectory { get; set; }

        public static string ConnectedProjectGuid { get; set; }

        public static IntPtr ParentWindowHandle { get; set; }

        public static string ProductName { get; set; }

        public static string ProductVersion { get; set; }

        public static string WhatsNewTags { get; set; }

        public static bool OpenCAOnWhatsNew { get; set; }

        /// <summary>
        /// The value of the named key in the host program's appSettings, null when it has none.
        /// </summary>
        public static string GetApiSettingValue(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
