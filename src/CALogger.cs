using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Bentley.Connect.Advisor.Logging
{
    /// <summary>
    /// The advisor's log. Each line goes through System.Diagnostics.Trace, under its level as the
    /// category.
    /// </summary>
    public class CALogger
    {
        /// <summary>
        /// The one logger of the process.
        /// </summary>
        public static CALogger Instance { get; } = new CALogger();

        public void Debug(string message)
        {
            Trace.WriteLine(message, "Debug");
        }

        public void DebugFormat(string format, params object[] args)
        {
            Debug(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public void Info(string message)
        {
            Trace.WriteLine(message, "Info");
        }

        public void Warn(string message)
        {
            Trace.WriteLine(message, "Warn");
        }

        public void Error(string message)
        {
            Trace.WriteLine(message, "Error");
        }

        public void Error(string message, Exception e)
        {
            Error(message + " " + e);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            Error(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Logs that the calling method was entered.
        /// </summary>
        public void EnterMethod([CallerMemberName] string methodName = "")
        {
            Debug("Enter " + methodName);
        }
    }
}
