/*
 * Tests the wrapper by reading its trace log. A listener collects every line, and the tests count
 * lines such as the entries to StartServiceProcess to tell how often the wrapper tried to start
 * its helper. The constructor gives both factories a valid ProductId, and Dispose puts the shared
 * static settings back, so each test starts from the same factory state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

using Bentley.Connect.Advisor.Api;
using Bentley.Connect.Advisor.Api2;
using Bentley.Connect.Advisor.OopWrapper;

// The factories are static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bentley.Connect.Advisor.OopWrapper.Tests
{
    /// <summary>
    /// Drives the wrapper as a host does: factory settings, WrapApi1 or WrapApi2, then the calls
    /// through ICAApi and ICAApi2. No helper stands beside the wrapper's assembly here.
    /// </summary>
    public class CAApiOopWrapperTests : IDisposable
    {
        /// <summary>
        /// Keeps every line that the wrapper logs through Trace.
        /// </summary>
        private class LogListener : TraceListener
        {
            /// <summary>
            /// Each logged line arrives here as one entry prefixed by its level, such as "Debug: ",
            /// so the tests match with Contains rather than equality.
            /// </summary>
            public readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
                Lines.Add(message);
            }

            public override void WriteLine(string message)
            {
                Lines.Add(message);
            }
        }

        private readonly LogListener m_log = new LogListener();

        public CAApiOopWrapperTests()
        {
            // 1001 is any value other than the -1 that marks an unset ProductId, so the Wrap calls
            // succeed.
            Api.CAApiFactory.ProductId = 1001;
            Api2.CAApiFactory.ProductId = 1001;
            // Added per test and removed in Dispose, so lines from one test never count in
            // another.
            Trace.Listeners.Add(m_log);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(m_log);
            // Static values would otherwise carry over into later tests.
            Api.CAApiFactory.ProductId = -1;
            Api2.CAApiFactory.ProductId = -1;
            Api.CAApiFactory.ProductDocumentationDirectory = null;
            Api2.CAApiFactory.ProductDocumentationDirectory = null;
        }

        private int CountLines(string text)
        {
            return m_log.Lines.Count(line => line.Contains(text));
        }

        [Fact]
        public void WrapRefusesUnsetProductId()
        {
            // The test expects both Wrap methods to throw before any helper start, so no
            // StartServiceProcess line may appear.
            Api.CAApiFactory.ProductId = -1;
            Api2.CAApiFactory.ProductId = -1;

            Assert.Throws<ApplicationException>(() => CAApiOopWrapper.WrapApi1());
            Assert.Throws<ApplicationException>(() => CAApiOopWrapper.WrapApi2());
            Assert.Equal(0, CountLines("Enter StartServiceProcess"));
        }

        [Fact]
        public void DocumentationDirectoryResolvesToFullPathOrNull()
        {
            string existing = Path.Combine(Path.GetTempPath(), "CADocs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(existing);
            try
            {
                // The trailing "/." checks that the logged path is the normalized full path, equal
                // to existing, while a relative name that does not exist is logged as empty text.
                Api.CAApiFactory.ProductDocumentationDirectory = existing + "/.";
                Api2.CAApiFactory.ProductDocumentationDirectory = "NoSuchDocs_" + Guid.NewGuid().ToString("N");

                CAApiOopWrapper.WrapApi1().Dispose();
                CAApiOopWrapper.WrapApi2().Dispose();

                // Takes the text after "resolved to"; the expected order assumes WrapApi1 logs
                // before WrapApi2.
                string[] resolved = m_log.Lines
                    .Where(line => line.Contains("Full Documentation Dir resolved to"))
                    .Select(line => line.Substring(line.IndexOf(" to ") + 4))
                    .ToArray();
                Assert.Equal(new[] { existing, string.Empty }, resolved);
            }
            finally
            {
                Directory.Delete(existing);
            }
        }

        [Fact]
        public void CallsWithoutHelperReturnDefaultsAndStartNothing()
        {
            // Every call other than Show and ShowIfNeeded must return its default without a start
            // attempt, which the zero count at the end checks.
            using (CAApiOopWrapper wrapper = CAApiOopWrapper.WrapApi1())
            {
                ICAApi api = wrapper;
                Assert.Equal(0, api.BeginInitialize());
                Assert.Equal(0, api.FinishInitialize());
                Assert.Equal(0, api.SaveUserSettings());
                Assert.Equal(0, api.DisplayLiveRecommendations("guid", "topic"));
                Assert.Equal(IntPtr.Zero, api.GetAdvisorWindowHandle());
                Assert.False(api.IsAdvisorDialogOpen());
                Assert.Equal(0, api.CloseAdvisorDialog());
                Assert.Equal(string.Empty, api.GetValidGuidsList());
                Assert.Equal(string.Empty, api.GetInvalidGuidsList());
                Assert.Equal(0, api.SetConnectedProjectGuid("guid"));
            }
            using (CAApiOopWrapper wrapper = CAApiOopWrapper.WrapApi2())
            {
                ICAApi2 api = wrapper;
                Assert.Equal(0, api.BeginInitialize());
                Assert.Equal(0, api.FinishInitialize());
                Assert.Equal(0, api.SaveUserSettings());
                Assert.Equal(0, api.DisplayLiveRecommendations("guid", "topic"));
                Assert.Equal(IntPtr.Zero, api.GetAdvisorWindowHandle());
                Assert.False(api.IsAdvisorDialogOpen());
                Assert.Equal(0, api.CloseAdvisorDialog());
                Assert.Equal(string.Empty, api.GetValidGuidsList());
                Assert.Equal(string.Empty, api.GetInvalidGuidsList());
                Assert.Equal(0, api.SetConnectedProjectGuid("guid"));
                Assert.True(api.IsAdvisorInstalled());
            }
            Assert.Equal(0, CountLines("Enter StartServiceProcess"));
        }

        [Fact]
        public void ShowFailsAfterOneRetryWhenHelperIsMissing()
        {
            using (CAApiOopWrapper wrapper = CAApiOopWrapper.WrapApi1())
            {
                // Show gives -1 after two start attempts, one try and one retry.
                Assert.Equal(-1, ((ICAApi)wrapper).Show("search"));
                Assert.Equal(2, CountLines("Enter StartServiceProcess"));
                Assert.Equal(-1, ((ICAApi)wrapper).ShowIfNeeded());
            }
            using (CAApiOopWrapper wrapper = CAApiOopWrapper.WrapApi2())
            {
                Assert.Equal(-1, ((ICAApi2)wrapper).Show("search"));
                Assert.Equal(-1, ((ICAApi2)wrapper).ShowIfNeeded());
            }
            // Eight in all: two from each Show and each ShowIfNeeded across both wrappers.
            Assert.Equal(8, CountLines("Enter StartServiceProcess"));
            Assert.Equal(8, CountLines("Bentley.Connect.Advisor.Service.exe"));

            // A helper file that cannot be started fails the same way, and the calls after it
            // return their defaults.
            string helper = Path.Combine(Path.GetDirectoryName(typeof(CAApiOopWrapper).Assembly.Location),
                                         "Bentley.Connect.Advisor.Service.exe");
            // Placed beside the wrapper's assembly, where the helper is looked for, and deleted
            // afterwards so later tests again find none.
            File.WriteAllText(helper, "not a program");
            try
            {
                using (CAApiOopWrapper wrapper = CAApiOopWrapper.WrapApi2())
                {
                    Assert.Equal(-1, ((ICAApi2)wrapper).Show("search"));
                    Assert.False(((ICAApi2)wrapper).IsAdvisorDialogOpen());
                }
            }
            finally
            {
                File.Delete(helper);
            }
        }

        [Fact]
        public void DebugServiceSettingReachesTheHelperEnvironment()
        {
            // The tests' App.config sets CONNECTAdvisor_DebugService to "true".
            Environment.SetEnvironmentVariable("__CA_LAUNCH_DEBUGGER", null);
            // Clearing the variable first means only the wrapper's start attempt in Show can set
            // it to "1" in this process's environment; the helper's Main reads the same variable.
            using (CAApiOopWrapper wrapper = CAApiOopWrapper.WrapApi2())
            {
                ((ICAApi2)wrapper).Show("search");
            }
            Assert.Equal("1", Environment.GetEnvironmentVariable("__CA_LAUNCH_DEBUGGER"));
        }
    }
}
