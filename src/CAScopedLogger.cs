using System;

namespace Bentley.Connect.Advisor.Logging
{
    /// <summary>
    /// Logs entering a named scope when made and leaving it when disposed.
    /// </summary>
    public class CAScopedLogger : IDisposable
    {
        private readonly string m_name;

        private readonly bool m_enabled;

        /// <param name="name">The scope's name in the log.</param>
        /// <param name="enabled">Whether the scope is logged at all.</param>
        public CAScopedLogger(string name, bool enabled)
        {
            m_name = name;
            m_enabled = enabled;
            if (m_enabled)
            {
                CALogger.Instance.Debug("Enter " + m_name);
            }
        }

        public void Dispose()
        {
            if (m_enabled)
            {
                CALogger.Instance.Debug("Leave " + m_name);
            }
        }
    }
}
