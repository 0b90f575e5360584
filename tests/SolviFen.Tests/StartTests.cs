/*
 * Drives the program end to end. Two tests run the built exe under Mono beside a one-line script,
 * and three call Demo directly. Each test runs inside a SavedStore, so it starts from an empty
 * trial and licence store. Tests that open a window use SavedStore.WhenShown to inspect the window
 * and close it, so the call returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolviFen;
using Xunit;

namespace SolviFen.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Starts the built exe under Mono from a fresh copy of its folder, beside the given script.
        /// </summary>
        private static Process Start(string script, out string folder)
        {
            folder = Path.Combine(Path.GetTempPath(), "solvifen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only the exe and the hosting assembly are copied. The script is written beside them
            // under the name the program runs.
            foreach (string name in new[] { "SolviFen.exe", "System.Management.Automation.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            File.WriteAllText(Path.Combine(folder, "KroenjeIverica.ps1"), script);
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "SolviFen.exe") + "\"") { UseShellExecute = false });
        }

        [Fact]
        public void StartPassesTheGateAndRunsTheScriptInTheProgramFolder()
        {
            using (new SavedStore())
            {
                string folder;
                using (Process process = Start("Set-Content ran.txt (Get-Location).Path", out folder))
                    Assert.True(process.WaitForExit(120000));
                // The script writes its working directory, which shows the program runs it with
                // the copied folder as current directory. The new trial file shows the start got
                // past the trial gate.
                Assert.Equal(folder, File.ReadAllText(Path.Combine(folder, "ran.txt")).Trim());
                Assert.True(File.Exists(SavedStore.TrialFile));
            }
        }

        [Fact]
        public void ScriptErrorIsWrittenToTheLog()
        {
            using (new SavedStore())
            {
                string folder;
                using (Process process = Start("Write-Error 'kroje-fault-17'", out folder))
                {
                    string log = Path.Combine(folder, "PELNELIN-error.log");
                    // Polls up to 600 times at 200 ms, two minutes in all, for the log. The extra
                    // half second lets the write finish before a process that has not exited is
                    // killed.
                    for (int i = 0; i < 600 && !File.Exists(log); i++) Thread.Sleep(200);
                    Thread.Sleep(500);
                    if (!process.HasExited) process.Kill();
                    Assert.Contains("kroje-fault-17", File.ReadAllText(log));
                }
            }
        }

        [Fact]
        public void ExpiredTrialOpensRegistrationAndClosingItStopsTheStart()
        {
            using (new SavedStore())
            {
                // Opening the store with the clock 31 days back starts the trial 31 days ago, one
                // day past the 30-day limit.
                new TrialRepository(SavedStore.TrialFile, SavedStore.RegistryPath,
                    delegate { return DateTime.UtcNow.AddDays(-31); }).Open();
                Form shown = null;
                // The window is captured and closed, so EnsureStartup can return false instead of
                // waiting on it.
                SavedStore.WhenShown(delegate(Form form) { shown = form; });
                Assert.False(Demo.EnsureStartup());
                Assert.IsType<RegistrationWindow>(shown);
                Assert.Contains("истечен", Assert.Throws<InvalidOperationException>(() => Demo.AssertActive()).Message);
            }
        }

        [Fact]
        public void RegistrationShowsDeviceCodeAndStatusWithTheLicenceProblem()
        {
            using (new SavedStore())
            {
                File.WriteAllText(LicenseCore.FilePath, "damaged");
                TextBox device = null;
                string status = null;
                SavedStore.WhenShown(delegate(Form form) {
                    // The first read-only text box holds the device code, and the last label holds
                    // the status.
                    device = form.Controls.OfType<TextBox>().First(box => box.ReadOnly);
                    status = form.Controls.OfType<Label>().Last().Text;
                });
                Demo.ShowRegistration();
                Assert.Equal(Demo.DeviceCode, device.Text);
                Assert.NotEqual("", Demo.RegistrationProblem);
                Assert.Equal(Demo.Description + "\n" + Demo.RegistrationProblem, status);
            }
        }

        [Fact]
        public void DescriptionOfATrialGivesDaysLeftAndEndDate()
        {
            using (new SavedStore())
            {
                TrialStatus status = Demo.Initialize();
                // A fresh store gives the full 30 days, with the end date shown in local time as
                // dd.MM.yyyy.
                Assert.Equal("Демо: 30 дена — до " + status.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy"),
                    Demo.Description);
            }
        }
    }
}
