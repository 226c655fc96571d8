/*
 * Runs the advisor API in a separate helper executable and forwards each ICAApi and ICAApi2 call
 * to it over a WCF named-pipe channel. WrapApi1 or WrapApi2 copies the product settings from the
 * matching static factory into a data contract. That contract is sent to every newly started
 * helper through BeginInitialize. Each forwarded call goes through ExecuteOperation and
 * ExecuteServiceOperation, which start the helper when it is missing or unresponsive, run the
 * call, and on an exception end the helper and try once more from scratch. The helper process, its
 * channel factory and the proxy are shared fields that EndServiceProcess clears together, and most
 * calls first check responsiveness so they can return a default instead of launching a helper.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Diagnostics;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Globalization;

using Bentley.Connect.Advisor.Api;
using Bentley.Connect.Advisor.Api2;
using Bentley.Connect.Advisor.ServiceContract;
using Bentley.Connect.Advisor.Logging;

namespace Bentley.Connect.Advisor.OopWrapper
{
    /// <summary>
    /// Service host API wrapper implementation.
    /// </summary>
    public class CAApiOopWrapper : ICAApi, ICAApi2, IDisposable
    {
        //--------------------------------------------------------------------------------------
        // Constants 
        //--------------------------------------------------------------------------------------

        /// <summary>
        /// Service ready timeout in ms.
        /// </summary>
        private static int ServiceReadyTimeoutMs
        {
            get
            {
                // The setting is read anew on each access; StartServiceProcess reads this property
                // twice, once for the wait and once for the failure message.
                string settingValue =
                    Api2.CAApiFactory.GetApiSettingValue
                        ("CONNECTAdvisor_ServiceReadyTimeoutMs");

                if (string.IsNullOrEmpty(settingValue))
                {
                    return 2000;
                }

                int value;
                // Parsing uses the invariant culture and integer style, so "2500" gives 2500,
                // while "2,500" or "2.5" fail and fall back to 2000 ms. A value of -1 parses and
                // makes the ready wait in StartServiceProcess unbounded.
                if (!Int32.TryParse(settingValue,
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out value))
                {
                    return 2000;
                }
                return value;
            }
        }

        /// <summary>
        /// If "CONNECTAdvisor_DebugService" is true, this will return true and cause the service 
        /// to request debugger launch
        /// </summary>
        private static bool DebugService
        {
            get
            {
                string settingValue =
                    Api2.CAApiFactory.GetApiSettingValue
                        ("CONNECTAdvisor_DebugService");
                // The comparison is ordinal and case-sensitive: only the exact string "true"
                // enables it, so "True" or a null setting gives false.
                return (0 == string.CompareOrdinal(settingValue, "true"));
            }
        }

        //--------------------------------------------------------------------------------------
        // Member variables 
        //--------------------------------------------------------------------------------------

        /// <summary>
        /// Handle to the process running the service
        /// </summary>
        private Process m_process;

        /// <summary>
        /// The channel, a solid proxy to the contract
        /// </summary>
        private ICAServiceContract m_proxy;

        /// <summary>
        /// Our API data
        /// </summary>
        private CAApiDataContract m_apiData;

        /// <summary>
        /// The factory of m_proxy, aborted when the service process is ended
        /// </summary>
        private ChannelFactory<ICAServiceContract> m_factory;

        /// <summary>
        /// Protected, so instances come from WrapApi1, WrapApi2 or a derived class. The data
        /// contract is kept for the wrapper's lifetime and sent again to each helper process the
        /// wrapper starts.
        /// </summary>
        protected CAApiOopWrapper(CAApiDataContract apiData)
        {
            m_apiData = apiData;
        }

        #region API interface

        /// <summary>
        /// Wrap API 1
        /// </summary>
        public static CAApiOopWrapper WrapApi1()
        {
            // The values are logged before the ProductId check, so the log shows what the factory
            // held even when construction throws below.
            CALogger.Instance.Debug("CAApiOopWrapper.WrapApi1:");
            CALogger.Instance.DebugFormat("    ProductId {0}", Api.CAApiFactory.ProductId);
            CALogger.Instance.DebugFormat("    ProductBeCommunitiesUrlBuddi {0}", Api.CAApiFactory.ProductBeCommunitiesUrlBuddi);
            CALogger.Instance.DebugFormat("    ProductGenerationName {0}", Api.CAApiFactory.ProductGenerationName);
            CALogger.Instance.DebugFormat("    ProductYoutubeChannelName {0}", Api.CAApiFactory.ProductYoutubeChannelName);
            CALogger.Instance.DebugFormat("    UICultureInfo {0}", Api.CAApiFactory.UICultureInfo);
            CALogger.Instance.DebugFormat("    Release Label {0}", Api.CAApiFactory.ReleaseLabel);
            CALogger.Instance.DebugFormat("    Documentation Dir {0}", Api.CAApiFactory.ProductDocumentationDirectory);
            CALogger.Instance.DebugFormat("    CONNECTED Project {0}", Api.CAApiFactory.ConnectedProjectGuid);

            CAApiDataContract apiData = new CAApiDataContract();
            apiData.ProductId = Api.CAApiFactory.ProductId;
            // A ProductId of -1 is rejected with an ApplicationException before any other field is
            // copied, so no wrapper exists without a product id.
            if (-1 == apiData.ProductId)
            {
                throw new ApplicationException("ProductId must be set");
            }
            apiData.ProductBeCommunitiesUrlBuddi = Api.CAApiFactory.ProductBeCommunitiesUrlBuddi;
            apiData.ProductGenerationName = Api.CAApiFactory.ProductGenerationName;
            apiData.ProductYoutubeChannelName = Api.CAApiFactory.ProductYoutubeChannelName;
            apiData.UICultureInfo = Api.CAApiFactory.UICultureInfo;
            apiData.ReleaseLabel = Api.CAApiFactory.ReleaseLabel;
            apiData.ParentWindowHandle = Api.CAApiFactory.ParentWindowHandle;
            // A relative path is resolved here, in the host process, against the host executable's
            // folder; a path that cannot be found is stored as null.
            apiData.ProductDocumentationDirectory = 
                GetFullDocumentationDirectoryPath(Api.CAApiFactory.ProductDocumentationDirectory);
            apiData.ProductName = Api.CAApiFactory.ProductName;
            apiData.ProductVersion = Api.CAApiFactory.ProductVersion;
            apiData.ConnectedProjectGuid = Api.CAApiFactory.ConnectedProjectGuid;
            CALogger.Instance.DebugFormat("    Full Documentation Dir resolved to {0}", apiData.ProductDocumentationDirectory);

            // No helper process starts here; the first forwarded call that needs one starts it.
            return new CAApiOopWrapper(apiData);
        }

        /// <summary>
        /// Wrap API 2
        /// </summary>
        public static CAApiOopWrapper WrapApi2()
        {
            // The steps match WrapApi1 but read the Api2 factory, which also supplies the What's
            // New values copied below.
            CALogger.Instance.Debug("CAApiOopWrapper.WrapApi2:");
            CALogger.Instance.DebugFormat("    ProductId {0}", Api2.CAApiFactory.ProductId);
            CALogger.Instance.DebugFormat("    ProductBeCommunitiesUrlBuddi {0}", Api2.CAApiFactory.ProductBeCommunitiesUrlBuddi);
            CALogger.Instance.DebugFormat("    ProductGenerationName {0}", Api2.CAApiFactory.ProductGenerationName);
            CALogger.Instance.DebugFormat("    ProductYoutubeChannelName {0}", Api2.CAApiFactory.ProductYoutubeChannelName);
            CALogger.Instance.DebugFormat("    UICultureInfo {0}", Api2.CAApiFactory.UICultureInfo);
            CALogger.Instance.DebugFormat("    Release Label {0}", Api2.CAApiFactory.ReleaseLabel);
            CALogger.Instance.DebugFormat("    Documentation Dir {0}", Api2.CAApiFactory.ProductDocumentationDirectory);
            CALogger.Instance.DebugFormat("    CONNECTED Project {0}", Api2.CAApiFactory.ConnectedProjectGuid);


            CAApiDataContract apiData = new CAApiDataContract();
            apiData.ProductId = Api2.CAApiFactory.ProductId;
            if (-1 == apiData.ProductId)
            {
                throw new ApplicationException("ProductId must be set");
            }
            apiData.ProductBeCommunitiesUrlBuddi = Api2.CAApiFactory.ProductBeCommunitiesUrlBuddi;
            apiData.ProductGenerationName = Api2.CAApiFactory.ProductGenerationName;
            apiData.ProductYoutubeChannelName = Api2.CAApiFactory.ProductYoutubeChannelName;
            apiData.UICultureInfo = Api2.CAApiFactory.UICultureInfo;
            apiData.ReleaseLabel = Api2.CAApiFactory.ReleaseLabel;
            apiData.ParentWindowHandle = Api2.CAApiFactory.ParentWindowHandle;
            apiData.ProductDocumentationDirectory =
                GetFullDocumentationDirectoryPath(Api2.CAApiFactory.ProductDocumentationDirectory);
            apiData.ProductName = Api2.CAApiFactory.ProductName;
            apiData.ProductVersion = Api2.CAApiFactory.ProductVersion;
            apiData.ConnectedProjectGuid = Api2.CAApiFactory.ConnectedProjectGuid;
            // These two fields are filled only on this path; WrapApi1 leaves them at the
            // contract's defaults.
            apiData.WhatsNewTags = Api2.CAApiFactory.WhatsNewTags;
            apiData.OpenCAOnWhatsNew = Api2.CAApiFactory.OpenCAOnWhatsNew;
            CALogger.Instance.DebugFormat("    Full Documentation Dir resolved to {0}", apiData.ProductDocumentationDirectory);

            return new CAApiOopWrapper(apiData);
        }

        /// <summary>
        /// Ends the helper and aborts the channel factory; exceptions are logged, not rethrown, so
        /// disposing does not fail for the caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                EndServiceProcess();
            }
            catch (Exception e)
            {
                CALogger.Instance.Error("Exception while disposing API: ", e);
            }
        }

        /// <summary>
        /// Does no work and reports success: the API data is sent by BeginInitializeImpl only once
        /// a later call has started a helper.
        /// </summary>
        int ICAApi.BeginInitialize()
        {
            return 0;
        }

        int ICAApi.FinishInitialize()
        {
            int retVal = -1;
            // FinishInitialize starts no helper of its own: with none running it reports 0. A
            // helper that its retry starts again is sent the API data first, as for every call.
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            // ExecuteOperation checks responsiveness again, so a helper that died after the
            // precheck above is replaced before the call is sent.
            if (!ExecuteOperation("API.FinishInitialize", 
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.FinishInitialize(), true))
            {
                return -1;
            }
            return retVal;

        }

        /// <summary>
        /// Unlike most calls here, Show has no responsiveness precheck, so it launches the helper
        /// when none is running.
        /// </summary>
        int ICAApi.Show(string searchString)
        {
            int retVal = -1;
            // The op lambda stores the proxy's result in retVal; if both attempts fail, -1 is
            // returned and retVal is not read.
            if (!ExecuteOperation("API.Show",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.Show(searchString), true))
            {
                return -1;
            }
            return retVal;

        }

        int ICAApi.SaveUserSettings()
        {
            int retVal = -1;
            // Without a responsive helper, 0 is returned and nothing is started; this 0 cannot be
            // told apart from a 0 returned by the helper.
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API.SaveUserSettings", 
                                () => BeginInitializeImpl(),
                                () => retVal =m_proxy.SaveUserSettings(), true))
            {
                return -1;
            }
            return retVal;
        }

        /// <summary>
        /// FTGuids and HelpTopics are passed through unchanged; nothing is sent when no helper is
        /// running.
        /// </summary>
        int ICAApi.DisplayLiveRecommendations(string FTGuids, string HelpTopics)
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API.DisplayLiveRecommendations", 
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.DisplayLiveRecommendations(FTGuids, HelpTopics),
                                true))
            {
                return -1;
            }

            return retVal;
        }

        /// <summary>
        /// IntPtr.Zero is the answer both when no helper runs and when the forwarded call fails
        /// twice.
        /// </summary>
        IntPtr ICAApi.GetAdvisorWindowHandle()
        {
            IntPtr retVal = IntPtr.Zero;
            if (!IsServiceResponsive())
            {
                return IntPtr.Zero; // nothing more to do
            }
            if (!ExecuteOperation("API.GetAdvisorWindowHandle", 
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.GetAdvisorWindowHandle(), true))
            {
                return IntPtr.Zero;
            }
            return retVal;
        }

        bool ICAApi.IsAdvisorDialogOpen()
        {
            bool retVal = false;
            if (!IsServiceResponsive())
            {
                return false; // not responsive = not open
            }
            if (!ExecuteOperation("API.IsAdvisorDialogOpen", 
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.IsAdvisorDialogOpen(), true))
            {
                return false;
            }
            return retVal;
        }

        /// <summary>
        /// Like Show, this has no precheck and starts the helper when needed before forwarding.
        /// </summary>
        int ICAApi.ShowIfNeeded()
        {
            int retVal = -1;
            if (!ExecuteOperation("API.ShowIfNeeded", 
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.ShowIfNeeded(), true))
            {
                return -1;
            }
            return retVal;
        }

        int ICAApi.CloseAdvisorDialog()
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // not responsive = already closed
            }
            if (!ExecuteOperation("API.CloseAdvisorDialog", 
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.CloseAdvisorDialog(), true))
            {
                return -1;
            }
            return retVal;
        }

        /// <summary>
        /// An empty string stands both for no running helper and for a failed call;
        /// GetInvalidGuidsList below follows the same rule.
        /// </summary>
        string ICAApi.GetValidGuidsList()
        {
            string retVal = String.Empty;
            if (!IsServiceResponsive())
            {
                return string.Empty;
            }
            if (!ExecuteOperation("API.GetValidGuidsList",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.GetValidGuidsList(), true))
            {
                return String.Empty;
            }
            return retVal;
        }

        string ICAApi.GetInvalidGuidsList()
        {
            string retVal = String.Empty;
            if (!IsServiceResponsive())
            {
                return string.Empty;
            }
            if (!ExecuteOperation("API.GetInvalidGuidsList",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.GetInvalidGuidsList(), true))
            {
                return String.Empty;
            }
            return retVal;

        }

        /// <summary>
        /// m_apiData is not updated with projectGuid, so a helper started by a later call is
        /// initialized with the GUID read at wrap time.
        /// </summary>
        int ICAApi.SetConnectedProjectGuid(string projectGuid)
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API.SetConnectedProjectGuid",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.SetConnectedProjectGuid(projectGuid),
                                    true))
            {
                return -1;
            }
            return retVal;
        }

        #endregion

        #region ICAApi2 implementation

        /// <summary>
        /// The ICAApi2 members mirror the ICAApi ones: BeginInitialize does nothing, and the
        /// methods below forward to the same proxy operations, differing only in the API2 prefix of
        /// their log scope.
        /// </summary>
        int ICAApi2.BeginInitialize()
        {
            return 0;
        }

        int ICAApi2.FinishInitialize()
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API2.FinishInitialize",
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.FinishInitialize(), true))
            {
                return -1;
            }
            return retVal;
        }

        /// <summary>
        /// No precheck, so this starts the helper like ICAApi.Show.
        /// </summary>
        int ICAApi2.Show(string searchString)
        {
            int retVal = -1;
            if (!ExecuteOperation("API2.Show",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.Show(searchString), true))
            {
                return -1;
            }
            return retVal;

        }

        int ICAApi2.SaveUserSettings()
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API2.SaveUserSettings",
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.SaveUserSettings(), true))
            {
                return -1;
            }
            return retVal;
        }

        int ICAApi2.DisplayLiveRecommendations(string FTGuids, string HelpTopics)
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API2.DisplayLiveRecommendations",
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.DisplayLiveRecommendations(FTGuids, HelpTopics),
                                true))
            {
                return -1;
            }

            return retVal;
        }

        IntPtr ICAApi2.GetAdvisorWindowHandle()
        {
            IntPtr retVal = IntPtr.Zero;
            if (!IsServiceResponsive())
            {
                return IntPtr.Zero; // nothing more to do
            }
            if (!ExecuteOperation("API2.GetAdvisorWindowHandle",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.GetAdvisorWindowHandle(), true))
            {
                return IntPtr.Zero;
            }
            return retVal;
        }

        bool ICAApi2.IsAdvisorDialogOpen()
        {
            bool retVal = false;
            if (!IsServiceResponsive())
            {
                return false; // not responsive = not open
            }
            if (!ExecuteOperation("API2.IsAdvisorDialogOpen",
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.IsAdvisorDialogOpen(), true))
            {
                return false;
            }
            return retVal;
        }

        /// <summary>
        /// No precheck; a missing or unresponsive helper is started before forwarding.
        /// </summary>
        int ICAApi2.ShowIfNeeded()
        {
            int retVal = -1;
            if (!ExecuteOperation("API2.ShowIfNeeded",
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.ShowIfNeeded(), true))
            {
                return -1;
            }
            return retVal;
        }

        int ICAApi2.CloseAdvisorDialog()
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // not responsive = already closed
            }
            if (!ExecuteOperation("API2.CloseAdvisorDialog",
                                () => BeginInitializeImpl(),
                                () => retVal = m_proxy.CloseAdvisorDialog(), true))
            {
                return -1;
            }
            return retVal;
        }

        string ICAApi2.GetValidGuidsList()
        {
            string retVal = String.Empty;
            if (!IsServiceResponsive())
            {
                return string.Empty;
            }
            if (!ExecuteOperation("API2.GetValidGuidsList",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.GetValidGuidsList(), true))
            {
                return String.Empty;
            }
            return retVal;
        }

        string ICAApi2.GetInvalidGuidsList()
        {
            string retVal = String.Empty;
            if (!IsServiceResponsive())
            {
                return string.Empty;
            }
            if (!ExecuteOperation("API2.GetInvalidGuidsList",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.GetInvalidGuidsList(), true))
            {
                return String.Empty;
            }
            return retVal;
        }

        /// <summary>
        /// As in the ICAApi version, the stored m_apiData keeps its wrap-time GUID, and a
        /// non-running helper gets nothing.
        /// </summary>
        int ICAApi2.SetConnectedProjectGuid(string projectGuid)
        {
            int retVal = -1;
            if (!IsServiceResponsive())
            {
                return 0; // nothing more to do
            }
            if (!ExecuteOperation("API2.SetConnectedProjectGuid",
                                    () => BeginInitializeImpl(),
                                    () => retVal = m_proxy.SetConnectedProjectGuid(projectGuid),
                                    true))
            {
                return -1;
            }
            return retVal;
        }

        /// <summary>
        /// Returns true without contacting or starting the helper; the scoped logger only records
        /// the call.
        /// </summary>
        bool ICAApi2.IsAdvisorInstalled()
        {
            using (CAScopedLogger logger = new CAScopedLogger("API2.IsAdvisorInstalled", true))
            {
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Sends the stored API data through the current proxy, so m_proxy must already be set; it
        /// is used only as the init step, which runs right after StartServiceProcess.
        /// </summary>
        private int BeginInitializeImpl()
        {
            return m_proxy.BeginInitialize(m_apiData);
        }

        /// <summary>
        /// Wraps a call in a scoped log named after the public method. init runs only when a new
        /// helper is started, and op carries the forwarded call. Each caller here passes retry as
        /// true; false comes back only when both attempts fail, and callers then return their
        /// failure default.
        /// </summary>
        private bool ExecuteOperation(string callingMethod, Action init, Action op, bool retry)
        {
            using (CAScopedLogger logger = new CAScopedLogger(callingMethod, true))
            {
                return ExecuteServiceOperation(init, op, retry);
            }
        }

        /// <summary>
        /// Returns a full directory path or null. Example: with the host at C:\App\host.exe and
        /// relativePath "Docs\Help" not found from the current directory, the result is
        /// C:\App\Docs\Help if that folder exists. Otherwise it is null and an error is logged.
        /// </summary>
        private static string GetFullDocumentationDirectoryPath(string relativePath)
        {
            CALogger.Instance.DebugFormat("GetFullDocumentationDirectoryPath using relativePath as {0}",
                                            relativePath);

            // Tentatively check if relative path is actually a fully qualified, existing path
            if (string.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            // DirectoryInfo resolves a relative path against the current working directory, so a
            // relative path that exists there is accepted at this step, not only an absolute one.
            DirectoryInfo checkInfo = new DirectoryInfo(relativePath);
            if (checkInfo.Exists)
            {
                return checkInfo.FullName; // assume client passed us a fully qualified path
            }

            //------------
            // Got here? Caller must have provided a relative path. Check in appropriate folder now
            
            string currentPath = Process.GetCurrentProcess().MainModule.FileName;
            // The base folder is the host process's main executable, not this assembly's folder
            // that GetServicePath uses.
            if (string.IsNullOrEmpty(currentPath))
            {
                CALogger.Instance.Error("Failed to get current process path when resolving documentation path");
                return null;
            }
            string currentPathLocation = Path.GetDirectoryName(currentPath);

            if (string.IsNullOrEmpty(currentPathLocation))
            {
                CALogger.Instance.Error("Process directory is empty");
                return null;
            }

            // Path.Combine returns relativePath itself when it is rooted, so a missing absolute
            // path ends in the same not-found result.
            string resolvedLocation = Path.Combine(currentPathLocation, relativePath);
            checkInfo = new DirectoryInfo(resolvedLocation);
            if (checkInfo.Exists)
            {
                return checkInfo.FullName; // Return the combined path as the full path to docs
            }
            CALogger.Instance.ErrorFormat("Product Documentation folder {0} does not exist", resolvedLocation);
            return null;
        }

        #region Runtime Handling

        /// <summary>
        /// Tries at most twice. The first failure ends the helper and recurses with retry false, so
        /// the second attempt starts a new helper and sends it the API data. op can therefore run
        /// twice, for example when the first call reached the helper but its reply failed. After
        /// the final failure the helper is left as it is, and the next call's responsiveness check
        /// decides whether it is replaced.
        /// </summary>
        private bool ExecuteServiceOperation(Action init, Action op, bool retry)
        {
            try
            {
                EnsureServiceUpAndResponsive(init);
                op();
                return true;
            }
            catch (Exception e)
            {
                CALogger.Instance.Error("Exception in ExecuteServiceOperation:", e);
                if (!retry)
                {
                    return false;
                }
            }

            // Start over...
            CALogger.Instance.Info("Retrying ExecuteServiceOperation");
            // Clearing the fields here makes the recursive call's responsiveness check fail, which
            // forces a fresh start.
            EndServiceProcess();
            return ExecuteServiceOperation(init, op, false);
        }

        /// <summary>
        /// Launches the service process. Throws on failure. On return, the service process is
        /// ready for API calls via m_proxy.
        /// </summary>
        private void EnsureServiceUpAndResponsive(Action init)
        {
            CALogger.Instance.EnterMethod();

            // A live helper is reused as is, and init is skipped, because that helper got the API
            // data when it was started.
            if (IsServiceResponsive())
            {
                CALogger.Instance.Debug("Service responsive");
                return; // already up, nothing to do
            }

            // shut down what lingers
            EndServiceProcess();

            // attempt to start a new process
            StartServiceProcess();

            // perform possible service init
            if (null != init)
            {
                // init runs before the responsiveness check below, so BeginInitialize is the first
                // operation the new helper receives. If it throws, the exception propagates with
                // the helper still running, and on the first attempt ExecuteServiceOperation's
                // retry path ends it.
                init();
            }

            // another chance. Hopefully things are better this time
            if (!IsServiceResponsive())
            {
                // Ending it before throwing leaves no unresponsive helper in the fields for the
                // next call to reuse.
                EndServiceProcess();
                throw new ApplicationException("Could not start responsive service process");
            }

            return;
        }

        /// <summary>
        /// Determines if the API service process is alive and ready for communication
        /// </summary>
        private bool IsServiceResponsive()
        {
            // A helper that exited keeps its fields set until EndServiceProcess clears them; this
            // check reports it as unresponsive.
            if (null == m_process ||
                    m_process.HasExited)
            {
                return false; // No process, or a mopped up process
            }

            if (null == m_process)
            {
                return false; // Our process is null in the first place
            }

            try
            {
                if (null != m_proxy)
                {
                    // Any completed round trip counts as proof of life; the return value is
                    // ignored, and a failed call lands in the catch and reports false.
                    m_proxy.IsServiceAlive();
                    return true;
                }
                else
                {
                    CALogger.Instance.Error("m_proxy is null");
                }
            }
            catch (Exception e)
            {
                // The exception goes only to Trace, not to CALogger, and the method then reports
                // false.
                Trace.WriteLine(e.ToString());
            }

            return false;
        }

        private void StartServiceProcess()
        {
            CALogger.Instance.EnterMethod();

            // One Random instance supplies both suffixes. Example: host process 4120 with draws
            // 918273 and 5566 gives pipe 4120_918273 and event CA_EVENT_5566. The process id keeps
            // the pipe names of different hosts apart.
            Random random = new Random();

            // create the pipename
            string pipeName = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
                                + "_" + random.Next().ToString(CultureInfo.InvariantCulture);

            // create event wait handle so that the service will signal readiness
            string iReadyStr = "CA_EVENT_" + random.Next().ToString(CultureInfo.InvariantCulture);
            // The event starts unsignalled and stays set once signalled; the wait below succeeds
            // only when the helper sets it, which it can do by opening it under the name passed in
            // __CA_SERVICE_READY_EVENT.
            EventWaitHandle iAmReady = new EventWaitHandle(false, EventResetMode.ManualReset,
                                                            iReadyStr, out bool createdNew);
            // If the name already exists, another party owns the event and its signal would mean
            // nothing here. The method closes its handle to it and starts over with fresh random
            // names.
            if (!createdNew)
            {
                CALogger.Instance.Error("Service ready handle already exists!");
                iAmReady.Close();
                StartServiceProcess();
                return;
            }

            if (DebugService)
            {
                // Caller wants to debug service. Set environment variable before launching the process
                CALogger.Instance.Debug("Setting service debugger to launch");
                // Nothing below removes this variable, so it also reaches later helpers started by
                // this process.
                Environment.SetEnvironmentVariable
                            ("__CA_LAUNCH_DEBUGGER", "1", EnvironmentVariableTarget.Process);
            }

            // These process-level variables reach the helper through the environment it inherits.
            // Each start overwrites them, so a new helper sees its own pipe and event names.
            Environment.SetEnvironmentVariable
                ("__CA_SERVICE_PIPE_NAME", pipeName, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable
                ("__CA_SERVICE_READY_EVENT", iReadyStr, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable
                ("__CA_SERVICE_HOST_PROCESS_ID", 
                Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                EnvironmentVariableTarget.Process);

            CALogger.Instance.Info("__CA_SERVICE_PIPE_NAME : " + pipeName);
            CALogger.Instance.Info("__CA_SERVICE_READY_EVENT : " + iReadyStr);
            CALogger.Instance.Info("__CA_SERVICE_HOST_PROCESS_ID : " 
                                    + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));

            bool serviceReady;
            try
            {
                // start the service
                string servicePath = GetServicePath();
                // m_process is set once the helper has started: a process that never started
                // has no HasExited for IsServiceResponsive to read.
                Process process = new Process();
                // The helper runs from its own folder, hidden and without a window.
                process.StartInfo.FileName = servicePath;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(servicePath);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                m_process = process;

                // wait for the service process to signal readiness
                serviceReady = iAmReady.WaitOne(ServiceReadyTimeoutMs, false);
            }
            finally
            {
                // Closed whether or not the signal arrived, and when the start throws. The helper
                // keeps its own handle to the event.
                iAmReady.Close();
            }
            if (!serviceReady)
            {
                throw new ApplicationException(
                    String.Format("Failed to start service in {0}ms", ServiceReadyTimeoutMs));
            }

            // the service claims it is ready, create the binding
            NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            // Opening and closing the channel may take up to one minute. Send and receive have no
            // time limit, so a forwarded call waits as long as the helper takes to answer.
            binding.CloseTimeout = new TimeSpan(0, 1, 0);
            binding.OpenTimeout = new TimeSpan(0, 1, 0);
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            binding.SendTimeout = TimeSpan.MaxValue;          

            // create endpoint address
            EndpointAddress endPoint =
                new EndpointAddress(string.Format("net.pipe://localhost/{0}/CAService", pipeName));

            // create pipe binding and end point
            CreateChannel(binding, endPoint);
        }

        private void CreateChannel(NetNamedPipeBinding binding, EndpointAddress address)
        {
            ChannelFactory<ICAServiceContract> factory =
                new ChannelFactory<ICAServiceContract>(binding, address);
            m_factory = factory;
            m_proxy = factory.CreateChannel();
        }

        /// <summary>
        /// Safe to call repeatedly. The finally block always aborts the channel factory and clears
        /// the fields, even if shutdown throws, so IsServiceResponsive reports false afterwards.
        /// </summary>
        private void EndServiceProcess()
        {
            CALogger.Instance.EnterMethod();
            try
            {
                // With no process there is nothing to stop, but this return still passes through
                // the finally, which aborts any factory and clears the proxy.
                if (null == m_process)
                {
                    if (null != m_proxy)
                    {
                        CALogger.Instance.Error("m_process is null but m_proxy is not");
                    }
                    return;
                }
              
                // The helper is asked to exit over the channel first; the factory is aborted only
                // afterwards, in the finally.
                ExitServiceGently();

                // If it is still running, asynchronously check and make sure the process dies.
                if (!m_process.HasExited)
                {
                    // The Process object is passed as state because the finally nulls m_process
                    // right after. The check runs on a pool thread, so this call does not wait the
                    // up to 5 seconds.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(EnsureProcessDies), m_process);
                }
            }
            catch (Exception e)
            {
                CALogger.Instance.Error("Unexpected exception in EndServiceProcess: ", e);
            }
            finally
            {
                if (null != m_factory)
                {
                    // Abort tears down the factory and its channels without a graceful close.
                    m_factory.Abort();
                }
                m_factory = null;
                m_process = null;
                m_proxy = null;
            }
        }

        /// <summary>
        /// Requires a non-null m_process, which EndServiceProcess checks before calling. Without a
        /// proxy nothing is sent, and an exception from the call is logged so that shutdown
        /// continues.
        /// </summary>
        private void ExitServiceGently()
        {
            try
            {
                if (!m_process.HasExited)
                {
                    if (null != m_proxy)
                    {
                        CALogger.Instance.Info("ExitService call");
                        m_proxy.ExitService();
                    }
                }
            }
            catch (Exception e)
            {
                CALogger.Instance.Error("Exception in ExitService: ", e);
            }
        }

        private static string GetServicePath()
        {
            // The helper executable is looked up next to this assembly, not next to the host. A
            // missing file throws FileNotFoundException, which StartServiceProcess lets propagate
            // after closing its event.
            string assemblyDir = 
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string servicePath = Path.Combine(assemblyDir, "Bentley.Connect.Advisor.Service.exe");
            if (!File.Exists(servicePath))
            {
                throw new FileNotFoundException(servicePath);
            }
            CALogger.Instance.DebugFormat("GetServicePath returns {0}", servicePath);
            return servicePath;
        }

        /// <summary>
        /// Runs on a thread-pool thread with the Process captured by EndServiceProcess. It waits up
        /// to 5000 ms for the exit requested by ExitServiceGently and kills the process if it is
        /// still running.
        /// </summary>
        private static void EnsureProcessDies(object state)
        {
            Process p = (Process)state;
            if (null == p)
            {
                return;
            }

            p.WaitForExit(5000);
            if (!p.HasExited)
            {
                CALogger.Instance.Warn("Process has not exited in 5s, killing process..");
                p.Kill();
            }
            return;
        }

        #endregion        
    }
}
