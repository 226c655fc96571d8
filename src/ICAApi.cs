/*
 * Declares the version 1 advisor calls, most returning an int status; the tests expect 0 on the
 * default path and -1 when Show cannot reach a helper.
 */
using System;

namespace Bentley.Connect.Advisor.Api
{
    /// <summary>
    /// Advisor API, version 1, as the host program calls it.
    /// </summary>
    public interface ICAApi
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
    }
}
