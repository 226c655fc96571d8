// Part of the stand-in for the advisor's helper program; see Program.cs.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

using Bentley.Connect.Advisor.ServiceContract;

namespace Bentley.Connect.Advisor.Service
{
    /// <summary>
    /// The calls of the service contract, on a window-less advisor dialog.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CAService : ICAServiceContract
    {
        private CAApiDataContract m_apiData;

        private bool m_dialogOpen;

        private string m_validGuids = string.Empty;

        private string m_invalidGuids = string.Empty;

        /// <summary>
        /// Set by ExitService.
        /// </summary>
        public ManualResetEvent ExitRequested { get; } = new ManualResetEvent(false);

        /// <summary>
        /// The project GUID last set by SetConnectedProjectGuid.
        /// </summary>
        public string ConnectedProjectGuid { get; private set; }

        public bool IsServiceAlive()
        {
            return true;
        }

        public void ExitService()
        {
            ExitRequested.Set();
        }

        public int BeginInitialize(CAApiDataContract apiData)
        {
            m_apiData = apiData;
            return 0;
        }

        public int FinishInitialize()
        {
            return 0;
        }

        public int Show(string searchString)
        {
            m_dialogOpen = true;
            return 0;
        }

        public int SaveUserSettings()
        {
            return 0;
        }

        /// <summary>
        /// Sorts the entries of FTGuids, split at ';' and ',', into GUIDs and the rest.
        /// </summary>
        public int DisplayLiveRecommendations(string FTGuids, string HelpTopics)
        {
            List<string> valid = new List<string>();
            List<string> invalid = new List<string>();
            foreach (string entry in FTGuids.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Guid guid;
                if (Guid.TryParse(entry, out guid))
                {
                    valid.Add(entry);
                }
                else
                {
                    invalid.Add(entry);
                }
            }
            m_validGuids = string.Join(";", valid);
            m_invalidGuids = string.Join(";", invalid);
            return 0;
        }

        public IntPtr GetAdvisorWindowHandle()
        {
            return IntPtr.Zero;
        }

        public bool IsAdvisorDialogOpen()
        {
            return m_dialogOpen;
        }

        /// <summary>
        /// Opens the dialog when the product asks for it on news that it has tags for.
        /// </summary>
        public int ShowIfNeeded()
        {
            if (null != m_apiData && m_apiData.OpenCAOnWhatsNew && !string.IsNullOrEmpty(m_apiData.WhatsNewTags))
            {
                m_dialogOpen = true;
            }
            return 0;
        }

        public int CloseAdvisorDialog()
        {
            m_dialogOpen = false;
            return 0;
        }

        public string GetValidGuidsList()
        {
            return m_validGuids;
        }

        public string GetInvalidGuidsList()
        {
            return m_invalidGuids;
        }

        public int SetConnectedProjectGuid(string projectGuid)
        {
            ConnectedProjectGuid = projectGuid;
            return 0;
        }
    }
}
