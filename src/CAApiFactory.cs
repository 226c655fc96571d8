using System;

namespace Bentley.Connect.Advisor.Api
{
    /// <summary>
    /// Product settings of API version 1, set by the host program before it wraps the API.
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
    }
}
