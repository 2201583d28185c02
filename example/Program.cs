/*
 * Runs a registry monitor on one value under HKEY_CURRENT_USER, writes the given values to it and
 * prints each change event the monitor raises. It then logs a wrapped exception, shuts the
 * application down and prints the entries of the log file. The Application is created before the
 * first FollowerLog call, as the tests' host does, and its Shutdown raises Exit, which saves the
 * log before the file is read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;

using FollowerCore.Utilities;
using Microsoft.Win32;

namespace FollowerCore.Example
{
    /// <summary>
    /// Plays the host application's part: monitors one value under HKEY_CURRENT_USER while it writes
    /// the given values to it, then saves the log on the application's exit and prints it
    /// </summary>
    class Program
    {
        static int Main(String[] args)
        {
            // "--detailed" may stand anywhere; for "--detailed Software\X Volume 3 7" this leaves
            // key "Software\X", name "Volume" and values "3" and "7".
            String[] values = args.Where(a => a != "--detailed").ToArray();
            if (values.Length < 3)
            {
                Console.Error.WriteLine("usage: FollowerCore.Example.exe [--detailed] <key under HKEY_CURRENT_USER> <value name> <value>...");
                Console.Error.WriteLine(@"example: FollowerCore.Example.exe Software\Callario\Flow Volume 3 7 7 9");
                return 1;
            }
            String keyPath = values[0];
            String valueName = values[1];

            Application application = new Application();
            if (args.Contains("--detailed"))
            {
                FollowerLog.LogLevel = Level.DETAILED;
            }
            FollowerLog.Log("Program::Main()", Severity.DETAILED, "Arguments: " + String.Join(" ", args));
            FollowerLog.Log("Program::Main()", Severity.INFORMATION, "Example started");

            // values[2] is only the monitor's default, written when the key is missing and never
            // by the loop; with "3 7 7 9" the writes are 7, 7 and 9, and the repeated 7 raises no
            // event.
            using (RegistryMonitor<String> monitor = new RegistryMonitor<String>(RegistryHive.CurrentUser, keyPath, valueName, values[2]))
            {
                monitor.RegistryKeyChangedEvent += (sender, e) =>
                {
                    // The cast reaches the event's type and its before and after values.
                    RegistryMonitor<String>.RegistryValueEventArgs change = (RegistryMonitor<String>.RegistryValueEventArgs)e;
                    Console.WriteLine("{0}: {1} -> {2}", change.type, change.valueBefore, change.valueAfter);
                };
                monitor.ErrorEvent += (sender, e) => Console.WriteLine("Error: " + e.GetException().Message);

                // Prints the result of Start, which is false while the key is missing.
                Console.WriteLine("Monitoring HKEY_CURRENT_USER\\{0} {1}: {2}", keyPath, valueName, monitor.Start());
                for (int i = 3; i < values.Length; i++)
                {
                    // The pause gives the monitor time to wait again before the next write.
                    Thread.Sleep(500);
                    Console.WriteLine("Writing " + values[i]);
                    RegistryUtils.WriteString(RegistryHive.CurrentUser, keyPath, valueName, values[i]);
                }
                // Lets the last change's event arrive before disposing the monitor ends
                // monitoring.
                Thread.Sleep(500);
            }

            try
            {
                try
                {
                    // "Volume" is not a number, so this gives a logged entry with an inner
                    // exception.
                    Int32.Parse(valueName);
                }
                catch (FormatException e)
                {
                    throw new InvalidOperationException("The value name is not a number", e);
                }
            }
            catch (InvalidOperationException e)
            {
                FollowerLog.Log("Program::Main()", Severity.INFORMATION, "Caught", e);
            }

            application.Shutdown();

            // Log entries are LogEntry elements under a FollowerLog root, with Time, Severity,
            // Location and Message attributes.
            Console.WriteLine("Log: " + FollowerLog.LogFilePath);
            XmlDocument log = new XmlDocument();
            log.LoadXml(File.ReadAllText(FollowerLog.LogFilePath));
            foreach (XmlElement entry in log.SelectNodes("/FollowerLog/LogEntry"))
            {
                Console.WriteLine("{0} {1} {2}: {3}", entry.GetAttribute("Time"), entry.GetAttribute("Severity"), entry.GetAttribute("Location"), entry.GetAttribute("Message"));
            }
            return 0;
        }
    }
}
