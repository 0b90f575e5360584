using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using SolviFen;
using Xunit;

// The tests share the program's own store under Demo.Root and the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviFen.Tests
{
    /// <summary>
    /// Saves and clears the program's own trial and licence store, and puts it back on Dispose.
    /// </summary>
    internal sealed class SavedStore : IDisposable
    {
        internal const string RegistryPath = "Software\\PELNELIN\\Kroenje";
        internal static readonly string TrialFile = Path.Combine(Demo.Root, "License", "trial.dat");
        private readonly byte[] trial;
        private readonly byte[] licence;
        private readonly object state;

        internal SavedStore()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TrialFile));
            trial = Take(TrialFile);
            licence = Take(LicenseCore.FilePath);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                state = key.GetValue("TrialState");
                key.DeleteValue("TrialState", false);
                key.Flush();
            }
        }

        private static byte[] Take(string path)
        {
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            File.Delete(path);
            return data;
        }

        private static void Put(string path, byte[] data)
        {
            if (data != null) File.WriteAllBytes(path, data);
            else if (File.Exists(path)) File.Delete(path);
        }

        public void Dispose()
        {
            Put(TrialFile, trial);
            Put(LicenseCore.FilePath, licence);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (state != null) key.SetValue("TrialState", state, RegistryValueKind.Binary);
                else key.DeleteValue("TrialState", false);
                key.Flush();
            }
        }

        /// <summary>
        /// Hands the next window that opens on this thread to inspect, then closes it.
        /// </summary>
        internal static void WhenShown(Action<Form> inspect)
        {
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate {
                foreach (Form form in Application.OpenForms)
                {
                    timer.Dispose();
                    inspect(form);
                    form.Close();
                    return;
                }
            };
            timer.Start();
        }
    }
}
