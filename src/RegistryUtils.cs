using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FollowerCore.Utilities
{
    /// <summary>
    /// Registry helpers of RegistryMonitor: reads and writes through Microsoft.Win32.RegistryKey,
    /// key notifications through advapi32.dll
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// Access right that allows asking for change notifications and nothing else.
        /// </summary>
        const int KEY_NOTIFY = 0x0010;

        /// <summary>
        /// Signals on additions, changes and deletions of the key's values, not on subkeys.
        /// </summary>
        const uint REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        static extern int RegOpenKeyEx(IntPtr hKey, String subKey, uint options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, uint dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

        [DllImport("advapi32.dll")]
        static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// True for the types the registry monitor can write: String and Int32
        /// </summary>
        public static bool CheckType<T>(T value)
        {
            // Decided by T alone, so a null String still passes.
            return typeof(T) == typeof(String) || typeof(T) == typeof(Int32);
        }

        /// <summary>
        /// True if the key exists in the hive
        /// </summary>
        public static bool KeyExists(RegistryHive hive, String keyPath)
        {
            // OpenSubKey gives null for a missing key, which the using statement allows.
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Writes a string value, creating the key when it is missing
        /// </summary>
        public static void WriteString(RegistryHive hive, String keyPath, String valueName, String value)
        {
            Write(hive, keyPath, valueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Writes a DWORD value, creating the key when it is missing
        /// </summary>
        public static void WriteInt32(RegistryHive hive, String keyPath, String valueName, int value)
        {
            Write(hive, keyPath, valueName, value, RegistryValueKind.DWord);
        }

        static void Write(RegistryHive hive, String keyPath, String valueName, Object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key writable, creating it and any missing parents.
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value, kind);
            }
        }

        /// <summary>
        /// Reads a value. Returns false, leaving value untouched, when the key or the value is missing
        /// </summary>
        public static bool Read<T>(RegistryHive hive, String keyPath, String valueName, ref T value)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(keyPath))
            {
                Object data = key == null ? null : key.GetValue(valueName);
                if (data == null)
                {
                    return false;
                }

                // ChangeType may convert across kinds: a DWORD 7 read as String gives "7", while
                // non-numeric text read as Int32 throws.
                value = (T)Convert.ChangeType(data, typeof(T));
                return true;
            }
        }

        /// <summary>
        /// Hive, key, value name and type, as the registry monitor logs them
        /// </summary>
        public static String GetKeyAndValueNameAsString(RegistryHive hive, String keyPath, String valueName, Type type)
        {
            // Example: "CurrentUser\Software\Flow Value name: Volume Type: String".
            return String.Format("{0}\\{1} Value name: {2} Type: {3}", hive, keyPath, valueName, type.Name);
        }

        /// <summary>
        /// Hive, key, value name, type and the current value (the default when it is missing)
        /// </summary>
        public static String GetKeyAndValueAsString<T>(RegistryHive hive, String keyPath, String valueName, T defaultValue)
        {
            T value = defaultValue;
            // The result is ignored: a missing key or value shows defaultValue.
            Read(hive, keyPath, valueName, ref value);
            return GetKeyAndValueNameAsString(hive, keyPath, valueName, typeof(T)) + " Value: " + value;
        }

        /// <summary>
        /// Opens the key for change notifications. Returns the Win32 error code, 0 for success
        /// </summary>
        public static int OpenKeyForNotification(RegistryHive hive, String keyPath, ref IntPtr hKey)
        {
            // The hive's enum value is its predefined handle; casting through int keeps the sign
            // extension Windows expects for it on 64-bit. Close a handle got here with CloseKey.
            return RegOpenKeyEx(new IntPtr((int)hive), keyPath, 0, KEY_NOTIFY, out hKey);
        }

        /// <summary>
        /// Asks for the wait handle to be signalled on the next change of the key's values.
        /// Returns the Win32 error code, 0 for success
        /// </summary>
        public static int RegisterForKeyNotification(IntPtr hKey, SafeWaitHandle waitHandle)
        {
            // A notification is one-shot: after each signal this has to be called again, or later
            // changes go unseen. Subkeys are not watched.
            return RegNotifyChangeKeyValue(hKey, false, REG_NOTIFY_CHANGE_LAST_SET, waitHandle, true);
        }

        /// <summary>
        /// Closes a key opened for notifications
        /// </summary>
        public static int CloseKey(IntPtr hKey)
        {
            return RegCloseKey(hKey);
        }
    }
}
