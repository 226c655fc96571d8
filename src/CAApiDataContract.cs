/*
 * Gathers the version 2 factory's product settings into one data contract, so that BeginInitialize
 * can send them to the helper in a single message over the pipe. Every property is a DataMember,
 * and a property left unmarked would not be serialized and so would not reach the helper.
 */
using System;
using System.Runtime.Serialization;

namespace Bentley.Connect.Advisor.ServiceContract
{
    /// <summary>
    /// The product settings that the wrapper hands to the helper in BeginInitialize.
    /// </summary>
    [DataContract]
    public class CAApiDataContract
    {
        [DataMember]
        public int ProductId { get; set; }

        [DataMember]
        public string ProductBeCommunitiesUrlBuddi { get; set; }

        [DataMember]
        public string ProductGenerationName { get; set; }

        [DataMember]
        public string ProductYoutubeChannelName { get; set; }

        [DataMember]
        public string UICultureInfo { get; set; }

        [DataMember]
        public string ReleaseLabel { get; set; }

        [DataMember]
        public IntPtr ParentWindowHandle { get; set; }

        [DataMember]
        public string ProductDocumentationDirectory { get; set; }

        [DataMember]
        public string ProductName { get; set; }

        [DataMember]
        public string ProductVersion { get; set; }

        [DataMember]
        public string ConnectedProjectGuid { get; set; }

        /// <summary>
        /// The helper's ShowIfNeeded opens the dialog only when OpenCAOnWhatsNew is true and these
        /// tags are non-empty.
        /// </summary>
        [DataMember]
        public string WhatsNewTags { get; set; }

        [DataMember]
        public bool OpenCAOnWhatsNew { get; set; }
    }
}
