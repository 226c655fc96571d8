/*
 * Declares the version 2 advisor calls, which are the version 1 set plus IsAdvisorInstalled. The
 * tests expect IsAdvisorInstalled to be true even with no helper present, and the wrapper serves
 * both interfaces.
 */
using System;

namespace Bentley.Connect.Advisor.Api2
{
    /// <summary>
    /// Advisor API, version 2, as the host program calls it.
    /// </summary>
    public interface ICAApi2
    {
        int BeginInitialize();

        int FinishInitialize();

        int Show(string searchString);

        int SaveUserSettings();

        int DisplayLiveRecommendations(string FTGuids, string HelpTopics);

        IntPtr GetAdvisorWindowHandle();

        bool IsAdvisorDialogOpen();

        int ShowIfNeeded();

        int CloseAdvisorDialog();

        string GetValidGuidsList();

        string GetInvalidGuidsList();

        int SetConnectedProjectGuid(string projectGuid);

        bool IsAdvisorInstalled();
    }
}
