/*
 * Tests RegistryMonitor<String> on a key made per test instance under HKEY_CURRENT_USER\Software
 * and deleted on Dispose. Event handlers push changes and errors into blocking collections, and
 * the test thread takes them with timeouts, so a missing event fails after a bounded wait rather
 * than hanging. Short sleeps after Start and after each change give the monitor time to wait for
 * the next change before the test writes again. The Host collection shares the fixture's log
 * folder, so one test can check the entry FollowerLog writes for a change.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;

using FollowerCore.Utilities;
using Microsoft.Win32;
using Xunit;

namespace FollowerCore.Tests
{
    /// <summary>
    /// RegistryMonitor on a key of the test's own under HKEY_CURRENT_USER\Software
    /// </summary>
    [Collection("Host")]
    public class RegistryMonitorTests : IDisposable
    {
        const RegistryHive Hive = RegistryHive.CurrentUser;

        const String Name = "Volume";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own key.
        /// </summary>
        readonly String _key = @"Software\FollowerCore.Tests." + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Filled by the monitor's handlers; NextChange and NoChangeFor drain it.
        /// </summary>
        readonly BlockingCollection<RegistryMonitor<String>.RegistryValueEventArgs> _changes = new BlockingCollection<RegistryMonitor<String>.RegistryValueEventArgs>();

        readonly BlockingCollection<Exception> _errors = new BlockingCollection<Exception>();

        public void Dispose()
        {
            // Passing false lets this succeed when the test already deleted the key or never
            // created it.
            Registry.CurrentUser.DeleteSubKeyTree(_key, false);
        }

        /// <summary>
        /// A started monitor of the value, which holds value; it gives the monitor time to wait for changes
        /// </summary>
        RegistryMonitor<String> Started(String value)
        {
            // The value already exists, so the default "none" passed below is only seen as the
            // before or after value of a missing value.
            RegistryUtils.WriteString(Hive, _key, Name, value);
            RegistryMonitor<String> monitor = new RegistryMonitor<String>(Hive, _key, Name, "none");
            monitor.RegistryKeyChangedEvent += (sender, e) => _changes.Add((RegistryMonitor<String>.RegistryValueEventArgs)e);
            monitor.ErrorEvent += (sender, e) => _errors.Add(e.GetException());
            Assert.True(monitor.Start());
            Assert.True(monitor.IsMonitoring);
            Thread.Sleep(300);
            return monitor;
        }

        /// <summary>
        /// The next change event; it gives the monitor time to wait for the change after it
        /// </summary>
        RegistryMonitor<String>.RegistryValueEventArgs NextChange(RegistryMonitor<String>.EventType type, String before, String after)
        {
            RegistryMonitor<String>.RegistryValueEventArgs change;
            Assert.True(_changes.TryTake(out change, 5000), "no change event");
            Assert.Equal(type, change.type);
            Assert.Equal(before, change.valueBefore);
            Assert.Equal(after, change.valueAfter);
            Thread.Sleep(300);
            return change;
        }

        void NoChangeFor(int milliseconds)
        {
            RegistryMonitor<String>.RegistryValueEventArgs change;
            Assert.False(_changes.TryTake(out change, milliseconds), "unexpected change event");
        }

        [Fact]
        public void ConstructionCreatesTheMissingKeyWithItsDefaultForStringAndInt32Only()
        {
            // Construction alone, without Start, creates the missing key and writes the default.
            new RegistryMonitor<String>(Hive, _key, Name, "quiet");
            new RegistryMonitor<int>(Hive, _key + @"\Level", Name, 7);

            String text = null;
            int number = 0;
            Assert.True(RegistryUtils.Read(Hive, _key, Name, ref text));
            Assert.True(RegistryUtils.Read(Hive, _key + @"\Level", Name, ref number));
            Assert.Equal("quiet", text);
            Assert.Equal(7, number);
            // The type check comes before any write, so a rejected type leaves no key behind.
            Assert.Throws<ArgumentException>(() => new RegistryMonitor<double>(Hive, _key + @"\Other", Name, 1.5));
            Assert.False(RegistryUtils.KeyExists(Hive, _key + @"\Other"));
        }

        [Fact]
        public void StartIsFalseWhileTheKeyIsMissing()
        {
            using (RegistryMonitor<String> monitor = new RegistryMonitor<String>(Hive, _key, Name, "none"))
            {
                // Deleted after construction, so Start cannot open the key.
                Registry.CurrentUser.DeleteSubKeyTree(_key);
                Assert.False(monitor.Start());
                Assert.False(monitor.IsMonitoring);

                // WriteString recreates the key, after which the same monitor can start.
                RegistryUtils.WriteString(Hive, _key, Name, "back");
                Assert.True(monitor.Start());
                Assert.True(monitor.IsMonitoring);
            }
        }

        [Fact]
        public void ChangesRaiseEventsAndAreLogged()
        {
            using (RegistryMonitor<String> monitor = Started("1"))
            {
                RegistryUtils.WriteString(Hive, _key, Name, "2");
                NextChange(RegistryMonitor<String>.EventType.ValueModified, "1", "2");

                // Rewriting the same value raises no event; if it did, the check below would see
                // "2" -> "2" and fail.
                RegistryUtils.WriteString(Hive, _key, Name, "2");
                Thread.Sleep(300);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_key, true))
                {
                    key.SetValue(Name, "3");
                }
                NextChange(RegistryMonitor<String>.EventType.ValueModified, "2", "3");

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_key, true))
                {
                    key.DeleteValue(Name);
                }
                // A deleted value is reported with the default "none" as its new value, and
                // re-adding it reports "none" as the old one.
                NextChange(RegistryMonitor<String>.EventType.ValueDeleted, "3", "none");

                RegistryUtils.WriteString(Hive, _key, Name, "4");
                NextChange(RegistryMonitor<String>.EventType.ValueAdded, "none", "4");
            }

            // Saving first puts the entry in the file; the lookup matches by substring, so the
            // hive prefix of the message is left out.
            FollowerLog.SaveOnExit();
            String logged = (String)FollowerLogTests.Entry(_key + " Value name: Volume Type: String Value: 4 Before: none After: 4").Attribute("Location");
            Assert.Equal("RegistryMonitor::OnRegistryKeyChanged()", logged);
        }

        [Fact]
        public void PausedNotificationsRaiseNoEvent()
        {
            using (RegistryMonitor<String> monitor = Started("1"))
            {
                monitor.PauseNotifications = true;
                RegistryUtils.WriteString(Hive, _key, Name, "2");
                NoChangeFor(1000);

                monitor.PauseNotifications = false;
                RegistryUtils.WriteString(Hive, _key, Name, "3");
                // The write made while paused is not reported, but it still becomes the before
                // value of the next event.
                NextChange(RegistryMonitor<String>.EventType.ValueModified, "2", "3");
            }
        }

        [Fact]
        public void StopEndsTheMonitorAndDisposeEndsItsUse()
        {
            RegistryMonitor<String> monitor = Started("1");
            monitor.Stop();
            Assert.False(monitor.IsMonitoring);
            RegistryUtils.WriteString(Hive, _key, Name, "2");
            NoChangeFor(1000);

            monitor.Dispose();
            // After Dispose, both Start and setting PauseNotifications throw
            // ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => monitor.Start());
            Assert.Throws<ObjectDisposedException>(() => monitor.PauseNotifications = true);
        }

        [Fact]
        public void DeletingTheKeyEndsTheMonitorThroughErrorEvent()
        {
            using (RegistryMonitor<String> monitor = Started("1"))
            {
                Registry.CurrentUser.DeleteSubKeyTree(_key);

                Exception error;
                Assert.True(_errors.TryTake(out error, 5000), "no error event");
                // Deleting the watched key reaches ErrorEvent as a Win32Exception with native code
                // 1018.
                Assert.Equal(1018, Assert.IsType<Win32Exception>(error).NativeErrorCode);
                // Polled because IsMonitoring may turn false only after the error event has been
                // raised.
                Assert.True(SpinWait.SpinUntil(() => !monitor.IsMonitoring, 5000));
            }
        }
    }
}
