using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// Checkouts, LicenceEventLog and the registry key are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenceServer.Tests
{
    /// <summary>
    /// Empties the licence registry key for one test and puts back what it held on Dispose.
    /// </summary>
    public sealed class LicenceKey : IDisposable
    {
        const string path = "Software\\MooD International\\Licence\\16.0";
        readonly bool existed;
        readonly Dictionary<string, KeyValuePair<object, RegistryValueKind>> saved = new Dictionary<string, KeyValuePair<object, RegistryValueKind>>();

        public readonly string EventsFile = Path.GetTempFileName();

        public LicenceKey()
        {
            existed = Registry.LocalMachine.OpenSubKey(path) != null;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                foreach (string name in key.GetValueNames())
                {
                    saved[name] = new KeyValuePair<object, RegistryValueKind>(key.GetValue(name), key.GetValueKind(name));
                    key.DeleteValue(name);
                }
            }
            Set("events", EventsFile);
        }

        public void Set(string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value, kind);
            }
        }

        public void DeleteKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }

        /// <summary>
        /// Writes what the events log has queued and returns the whole events file.
        /// </summary>
        public string ReadEvents()
        {
            LicenceEventLog.WriteToFile();
            return File.ReadAllText(EventsFile);
        }

        public void Dispose()
        {
            File.Delete(EventsFile);
            if (!existed)
            {
                DeleteKey();
                return;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                foreach (KeyValuePair<string, KeyValuePair<object, RegistryValueKind>> value in saved)
                {
                    key.SetValue(value.Key, value.Value.Key, value.Value.Value);
                }
            }
        }
    }

    public static class CheckoutsState
    {
        /// <summary>
        /// Forgets the last Initialize, so that the next one loads again.
        /// </summary>
        public static void Reset()
        {
            typeof(Checkouts).GetField("listCheckouts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Checkouts.InitializationSuccessful = false;
        }

        /// <summary>
        /// An empty store behind the licence check: Initialize is refused (the key holds no
        /// checkouts hash), then the test's own call lets the store be used.
        /// </summary>
        public static void OpenBehindTheCheck()
        {
            Reset();
            Assert.False(Checkouts.Initialize());
            Checkouts.InitializationSuccessful = true;
        }
    }
}
