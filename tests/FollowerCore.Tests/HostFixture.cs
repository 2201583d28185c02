using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace FollowerCore.Tests
{
    /// <summary>
    /// Plays the host application before FollowerLog is first used: fresh folders for the log file
    /// and for Mono's "Flow" event log, and a stand-in WPF Application whose Exit saves the log
    /// </summary>
    public class HostFixture : IDisposable
    {
        readonly String _root;

        public HostFixture()
        {
            // A unique root per run, so runs share no log file or event log; Dispose deletes it.
            _root = Path.Combine(Path.GetTempPath(), "FollowerCore.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_root, "data"));
            // Set before FollowerLog is first used, so the log file goes under _root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
            // Mono keeps this event log as files under the given folder, where the tests read the
            // "Flow" log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_root, "eventlog"));
            Application = new Application();
        }

        public Application Application { get; private set; }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// Both test classes share this one fixture and, being one collection, never run in parallel.
    /// </summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>
    /// Runs the test of the application's Exit after FollowerLog's other tests
    /// </summary>
    public class ExitLast : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // False sorts before true, so the Exit test runs last; OrderBy is stable, so the
            // others keep their order. Once Exit stops the save timer, the timer test would fail.
            return testCases.OrderBy(t => t.TestMethod.Method.Name == nameof(FollowerLogTests.ApplicationExitSavesTheLogAndStopsTheTimer));
        }
    }
}
