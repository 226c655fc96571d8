using System;
using System.ServiceModel;

namespace Bentley.Connect.Advisor.ServiceContract
{
    /// <summary>
    /// The calls that the wrapper sends to the helper over the named pipe.
    /// </summary>
    [ServiceContract]
    public interface ICAServiceContract
    {
        [OperationContract]
        bool IsServiceAlive();

        /// <summary>
        /// Asks the helper to exit. One-way, since the helper may be gone before a reply.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ExitService();

        [OperationContract]
        int BeginInitialize(CAApiDataContract apiData);

        [OperationContract]
        int FinishInitialize();

        [OperationContract]
        int Show(string searchString);

        [OperationContract]
        int SaveUserSettings();

        [OperationContract]
        int DisplayLiveRecommendations(string FTGuids, string HelpTopics);

        [OperationContract]
        IntPtr GetAdvisorWindowHandle();

        [OperationContract]
        bool IsAdvisorDialogOpen();

        [OperationContract]
        int ShowIfNeeded();

        [OperationContract]
        int CloseAdvisorDialog();

        [OperationContract]
        string GetValidGuidsList();

        [OperationContract]
        string GetInvalidGuidsList();

        [OperationContract]
        int SetConnectedProjectGuid(string projectGuid);
    }
}
