/*
 * Tests TrialRepository and TrialPolicy against a controlled clock. Each Open uses a new
 * repository over the same file and registry key, just as separate program starts would. Tests
 * move the now field between calls to simulate days passing. RegistryCopy reads and writes the
 * registry copy directly, and Stored decodes a copy through the repository's non-public Decode, so
 * tests can damage, remove or restore either copy and inspect what was merged.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using SolviFen;
using Xunit;

namespace SolviFen.Tests
{
    /// <summary>
    /// TrialRepository on a file and a registry key of the test's own, with a clock the test sets.
    /// </summary>
    public class TrialTests : IDisposable
    {
        private static readonly DateTime Day0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The folder name is unique, and xUnit builds a new instance for each test, so every test
        /// gets its own file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "solvifen-" + Guid.NewGuid().ToString("N"), "trial.dat");
        private readonly string registryPath = "Software\\SolviFenTests";
        private DateTime now = Day0;

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
            if (Directory.Exists(Path.GetDirectoryName(file))) Directory.Delete(Path.GetDirectoryName(file), true);
        }

        private TrialRepository Repository()
        {
            // The delegate reads the field on each call, so changing now between Open calls moves
            // the clock.
            return new TrialRepository(file, registryPath, delegate { return now; });
        }

        private byte[] RegistryCopy
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
                    return (byte[])key.GetValue("TrialState");
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                    if (value == null) key.DeleteValue("TrialState");
                    else key.SetValue("TrialState", value, RegistryValueKind.Binary);
            }
        }

        private TrialRecord Stored(byte[] blob)
        {
            return (TrialRecord)typeof(TrialRepository).GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Repository(), new object[] { blob });
        }

        [Fact]
        public void FirstRunStartsThirtyDaysAndLaterRunsKeepTheStart()
        {
            TrialStatus first = Repository().Open();
            Assert.Equal(Day0, first.StartedUtc);
            Assert.Equal(Day0.AddDays(30), first.ExpiresUtc);
            Assert.Equal(30, first.RemainingDays);
            Assert.False(first.Expired);
            now = Day0.AddDays(3);
            TrialStatus later = Repository().Open();
            Assert.Equal(Day0, later.StartedUtc);
            Assert.Equal(27, later.RemainingDays);
            // LastSeen follows each run's clock, and the file and registry copies are written byte
            // for byte the same.
            Assert.Equal(now, Stored(File.ReadAllBytes(file)).LastSeen);
            Assert.Equal(File.ReadAllBytes(file), RegistryCopy);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OneLostCopyKeepsTheTrial(bool loseFile)
        {
            Repository().Open();
            if (loseFile) File.Delete(file);
            else RegistryCopy = null;
            now = Day0.AddDays(2);
            // Either surviving copy restores the other, keeping the original start.
            Assert.Equal(Day0, Repository().Open().StartedUtc);
            Assert.Equal(File.ReadAllBytes(file), RegistryCopy);
        }

        [Fact]
        public void DamagedCopyIsRefusedOnlyWhenNoOtherCanBeRead()
        {
            Repository().Open();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            now = Day0.AddDays(1);
            Assert.Equal(Day0, Repository().Open().StartedUtc);
            // The previous Open rewrote the file, so it is damaged again here. With the registry
            // copy also gone, nothing is readable and Open refuses.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            RegistryCopy = null;
            Assert.Contains("оштетени", Assert.Throws<InvalidOperationException>(() => Repository().Open()).Message);
        }

        [Fact]
        public void MergeTakesEarliestStartLatestLastSeenAndTheRegistryId()
        {
            // Trace: the first record starts on day 2 and is last seen on day 6, and its registry
            // copy is saved. After both copies are removed, a second record starts on day 5 and is
            // last seen on day 8. Putting the first copy back and opening at day 8 minus a minute
            // merges them to start day 2, last seen day 8 and the registry's Id.
            now = Day0.AddDays(2);
            Repository().Open();
            now = Day0.AddDays(6);
            Repository().Open();
            byte[] registry = RegistryCopy;
            File.Delete(file);
            RegistryCopy = null;
            now = Day0.AddDays(5);
            Repository().Open();
            now = Day0.AddDays(8);
            Repository().Open();
            RegistryCopy = registry;
            now = Day0.AddDays(8).AddMinutes(-1);
            Assert.Equal(Day0.AddDays(2), Repository().Open().StartedUtc);
            TrialRecord merged = Stored(File.ReadAllBytes(file));
            Assert.Equal(Day0.AddDays(2), merged.Started);
            Assert.Equal(Day0.AddDays(8), merged.LastSeen);
            Assert.Equal(Stored(registry).Id, merged.Id);
        }

        [Fact]
        public void ClockMoreThanFiveMinutesBehindIsRefusedAndNothingIsWritten()
        {
            now = Day0.AddDays(3);
            Repository().Open();
            byte[] before = File.ReadAllBytes(file);
            // Six minutes behind the last sighting is refused before anything is written. Four
            // minutes behind is accepted, but LastSeen stays at day 3 rather than moving back.
            now = Day0.AddDays(3).AddMinutes(-6);
            Assert.Contains("вратен", Assert.Throws<InvalidOperationException>(() => Repository().Open()).Message);
            Assert.Equal(before, File.ReadAllBytes(file));
            Assert.Equal(before, RegistryCopy);
            now = Day0.AddDays(3).AddMinutes(-4);
            Repository().Open();
            Assert.Equal(Day0.AddDays(3), Stored(File.ReadAllBytes(file)).LastSeen);
        }

        [Fact]
        public void PolicyRoundsDaysUpAndExpiresExactlyAtThirtyDays()
        {
            // 9.5 days used leaves 20.5, which rounds up to 21. The trial expires at exactly 30
            // days, and remaining days stop at 0 rather than going negative.
            TrialStatus status = TrialPolicy.Evaluate(Day0, Day0, Day0.AddDays(9.5));
            Assert.Equal(21, status.RemainingDays);
            Assert.False(status.Expired);
            Assert.False(TrialPolicy.Evaluate(Day0, Day0, Day0.AddDays(30).AddTicks(-1)).Expired);
            status = TrialPolicy.Evaluate(Day0, Day0, Day0.AddDays(30));
            Assert.True(status.Expired);
            Assert.Equal(0, status.RemainingDays);
            Assert.Equal(0, TrialPolicy.Evaluate(Day0, Day0, Day0.AddDays(40)).RemainingDays);
        }
    }
}
