// Stand-in for the advisor's helper program, the service that shows the advisor window. That
// program is not part of this project; this one only keeps the state that the wrapper's calls
// imply, with a window-less dialog, so that the wrapper has a helper to start and talk to.
using System;
using System.Diagnostics;
using System.Globalization;
using System.ServiceModel;
using System.Threading;

using Bentley.Connect.Advisor.Logging;
using Bentley.Connect.Advisor.ServiceContract;

namespace Bentley.Connect.Advisor.Service
{
    /// <summary>
    /// Hosts the service on the pipe that the wrapper names, signals readiness, and runs until
    /// ExitService is called or the host process exits.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            string pipeName = Environment.GetEnvironmentVariable("__CA_SERVICE_PIPE_NAME");
            string readyEventName = Environment.GetEnvironmentVariable("__CA_SERVICE_READY_EVENT");
            int hostProcessId = Int32.Parse(Environment.GetEnvironmentVariable("__CA_SERVICE_HOST_PROCESS_ID"),
                                            CultureInfo.InvariantCulture);
            if (0 == string.CompareOrdinal(Environment.GetEnvironmentVariable("__CA_LAUNCH_DEBUGGER"), "1"))
            {
                Debugger.Launch();
            }

            CAService service = new CAService();
            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(ICAServiceContract),
                                    new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                                    string.Format("net.pipe://localhost/{0}/CAService", pipeName));
            host.Open();

            EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, readyEventName);
            ready.Set();
            CALogger.Instance.Info("Service ready on pipe " + pipeName);

            while (!service.ExitRequested.WaitOne(500))
            {
                if (HasExited(hostProcessId))
                {
                    CALogger.Instance.Info("Host process has exited");
                    break;
                }
            }
            // ExitService is one-way, so no reply is left to send: stop listening at once.
            host.Abort();
            ready.Close();
        }

        private static bool HasExited(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return true; // no process with that id is running
            }
        }
    }
}
