using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using FollowerCore.Utilities;
using Xunit;

namespace FollowerCore.Tests
{
    /// <summary>
    /// FollowerLog through its static calls. The application's Exit stops the save timer, so its test runs last
    /// </summary>
    [Collection("Host")]
    [TestCaseOrderer("FollowerCore.Tests.ExitLast", "FollowerCore.Tests")]
    public class FollowerLogTests
    {
        readonly HostFixture _host;

        public FollowerLogTests(HostFixture host)
        {
            _host = host;
        }

        static String Unique()
        {
            return "message " + Guid.NewGuid().ToString("N");
        }

        internal static XElement Entry(String message)
        {
            return XDocument.Parse(File.ReadAllText(FollowerLog.LogFilePath)).Root.Elements("LogEntry")
                .FirstOrDefault(e => ((String)e.Attribute("Message")).Contains(message));
        }

        static Exception Thrown(Exception e)
        {
            try
            {
                throw e;
            }
            catch (Exception caught)
            {
                return caught;
            }
        }

        [Fact]
        public void EntryReachesTheFileOnSaveAndOnTheTimer()
        {
            String saved = Unique();
            FollowerLog.Log("FollowerLogTests::EntryReachesTheFileOnSaveAndOnTheTimer()", Severity.INFORMATION, saved);
            FollowerLog.SaveOnExit();

            XElement entry = Entry(saved);
            Assert.Equal("FollowerLogTests::EntryReachesTheFileOnSaveAndOnTheTimer()", (String)entry.Attribute("Location"));
            Assert.Equal("INFORMATION", (String)entry.Attribute("Severity"));
            Assert.Equal(saved, (String)entry.Attribute("Message"));
            Assert.Equal("", (String)entry.Attribute("Source"));
            Assert.NotEmpty((String)entry.Attribute("Time"));

            String timed = Unique();
            FollowerLog.Log("FollowerLogTests::EntryReachesTheFileOnSaveAndOnTheTimer()", Severity.INFORMATION, timed);
            Thread.Sleep(2500);
            Assert.NotNull(Entry(timed));
        }

        [Fact]
        public void DetailedEntryIsKeptOnlyAtDetailedLevel()
        {
            String dropped = Unique();
            String kept = Unique();
            FollowerLog.LogLevel = Level.NORMAL;
            FollowerLog.Log("FollowerLogTests::DetailedEntryIsKeptOnlyAtDetailedLevel()", Severity.DETAILED, dropped);
            FollowerLog.LogLevel = Level.DETAILED;
            try
            {
                FollowerLog.Log("FollowerLogTests::DetailedEntryIsKeptOnlyAtDetailedLevel()", Severity.DETAILED, kept);
            }
            finally
            {
                FollowerLog.LogLevel = Level.NORMAL;
            }
            FollowerLog.SaveOnExit();

            Assert.Null(Entry(dropped));
            Assert.Equal("DETAILED", (String)Entry(kept).Attribute("Severity"));
        }

        [Fact]
        public void ExceptionEntryHoldsStackTraceAndInnerExceptions()
        {
            String unique = Unique();
            Exception e = Thrown(new InvalidOperationException("outer " + unique, Thrown(new ArgumentException("inner"))));
            FollowerLog.Log("FollowerLogTests::ExceptionEntryHoldsStackTraceAndInnerExceptions()", Severity.INFORMATION, e);
            FollowerLog.Log("FollowerLogTests::ExceptionEntryHoldsStackTraceAndInnerExceptions()", Severity.INFORMATION, "context " + unique, e);
            FollowerLog.SaveOnExit();

            XElement plain = Entry("outer " + unique);
            Assert.Equal(e.Message, (String)plain.Attribute("Message"));
            Assert.Equal(e.Source, (String)plain.Attribute("Source"));
            Assert.Equal(e.StackTrace, ((XText)plain.FirstNode).Value);
            XElement inner = plain.Elements("InnerException").Single();
            Assert.Equal("inner", (String)inner.Attribute("Message"));
            Assert.Equal(e.InnerException.StackTrace, inner.Value);

            XElement withMessage = Entry("context " + unique);
            Assert.Equal("context " + unique + ", " + e.Message, (String)withMessage.Attribute("Message"));
            Assert.Single(withMessage.Elements("InnerException"));
        }

        [Fact]
        public void ApplicationExitSavesTheLogAndStopsTheTimer()
        {
            String saved = Unique();
            FollowerLog.Log("FollowerLogTests::ApplicationExitSavesTheLogAndStopsTheTimer()", Severity.INFORMATION, saved);
            _host.Application.Shutdown();
            Assert.NotNull(Entry(saved));

            String unsaved = Unique();
            FollowerLog.Log("FollowerLogTests::ApplicationExitSavesTheLogAndStopsTheTimer()", Severity.INFORMATION, unsaved);
            Thread.Sleep(2500);
            Assert.Null(Entry(unsaved));
        }

        [Fact]
        public void MissingFolderIsMadeAndTheFailureGoesToTheEventLog()
        {
            Directory.Delete(Path.GetDirectoryName(FollowerLog.LogFilePath), true);
            String lost = Unique();
            FollowerLog.Log("FollowerLogTests::MissingFolderIsMadeAndTheFailureGoesToTheEventLog()", Severity.INFORMATION, lost);
            FollowerLog.SaveOnExit();

            Assert.Equal(0, new FileInfo(FollowerLog.LogFilePath).Length);
            Assert.Contains(new EventLog("Flow").Entries.Cast<EventLogEntry>(), e => e.Message.Contains(lost));

            String next = Unique();
            FollowerLog.Log("FollowerLogTests::MissingFolderIsMadeAndTheFailureGoesToTheEventLog()", Severity.INFORMATION, next);
            FollowerLog.SaveOnExit();
            Assert.NotNull(Entry(lost));
            Assert.NotNull(Entry(next));
        }

        [Fact]
        public void IsDebugMatchesTheBuild()
        {
#if DEBUG
            Assert.True(FollowerLog.IsDebug);
#else
            Assert.False(FollowerLog.IsDebug);
#endif
        }
    }
}
