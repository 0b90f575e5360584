/*
 * Runs a trial and licence check, then launches a PowerShell script that sits next to the
 * executable. The trial start and last-seen times are kept in two places: a per-user protected
 * file and a registry value. TrialRepository reads both copies, merges them, checks them with
 * TrialPolicy and writes them back. LicenseCore then lets a valid signed key for this machine's
 * device code replace the trial result. Demo serialises all of this behind a named mutex and
 * caches the latest status for the registration window and the startup path in Program.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.PowerShell;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using SolviFen;

namespace SolviFen
{
    /// <summary>
    /// One decoded copy of the stored trial state; Id holds the GUID text exactly as it was read,
    /// not a reformatted value.
    /// </summary>
    internal sealed class TrialRecord
    {
        public DateTime Started;
        public DateTime LastSeen;
        public string Id;
    }

    /// <summary>
    /// Status handed to callers; only this assembly can fill it, either from TrialPolicy for a
    /// trial or from LicenseCore.Apply for a licence.
    /// </summary>
    public sealed class TrialStatus
    {
        public bool IsLicensed { get; internal set; }
        public bool IsPerpetual { get; internal set; }
        public string Company { get; internal set; }
        public DateTime StartedUtc { get; internal set; }
        public DateTime ExpiresUtc { get; internal set; }
        public int RemainingDays { get; internal set; }
        public bool Expired { get; internal set; }
    }

    internal static class TrialPolicy
    {
        internal const int TrialDays = 30;

        /// <summary>
        /// Works out expiry as started plus TrialDays. Example: started at day 0 00:00 and now day
        /// 9 12:00 gives expiry at day 30, 20.5 days left, rounded up to 21. Expired becomes true
        /// at exactly the expiry instant, and Math.Max keeps RemainingDays at 0 after that.
        /// </summary>
        internal static TrialStatus Evaluate(
            DateTime started,
            DateTime last,
            DateTime now)
        {
            // Rejects a clock that is more than five minutes behind the last recorded run or the
            // start; the five minutes absorb small clock corrections.
            if (now.AddMinutes(5) < last || now.AddMinutes(5) < started)
                throw new InvalidOperationException(
                    "Датумот на компјутерот е вратен наназад. Поставете точен датум и повторно стартувајте.");
            DateTime exp = started.AddDays(TrialDays);
            return new TrialStatus {
                StartedUtc = started,
                ExpiresUtc = exp,
                Expired = now >= exp,
                RemainingDays = Math.Max(0, (int)Math.Ceiling(
                    (exp - now).TotalDays))
            };
        }
    }

    /// <summary>
    /// Keeps the trial record in two places, a file and a registry value, so losing one copy does
    /// not reset the trial.
    /// </summary>
    internal sealed class TrialRepository
    {
        /// <summary>
        /// Extra input to the data-protection call; if these bytes change, every stored record
        /// fails to decode and Open treats it as corrupted.
        /// </summary>
        private static readonly byte[] entropy =
            Encoding.UTF8.GetBytes("PELNELIN.Kroenje.Demo.v1.2026");
        private readonly string file;
        private readonly string registryPath;
        /// <summary>
        /// Supplies the current UTC time; Open reads it only once per call.
        /// </summary>
        private readonly Func<DateTime> clock;

        internal TrialRepository(
            string filePath,
            string registryKey,
            Func<DateTime> utcClock)
        {
            file = filePath;
            registryPath = registryKey;
            clock = utcClock;
        }

        /// <summary>
        /// Serialises as a version tag "1", start ticks, last-seen ticks and id separated by '|',
        /// then protects the bytes for the current Windows user, so the blob decodes only under
        /// that user.
        /// </summary>
        private byte[] Encode(TrialRecord r)
        {
            string text = "1|" + r.Started.Ticks + "|" +
                r.LastSeen.Ticks + "|" + r.Id;
            return ProtectedData.Protect(
                Encoding.UTF8.GetBytes(text), entropy,
                DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Reverses Encode; any failure throws, and Open only catches it. That includes unprotect
        /// errors, a field count other than four, an unknown version, unparsable ticks or GUID, or
        /// last-seen earlier than start.
        /// </summary>
        private TrialRecord Decode(byte[] data)
        {
            string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                data, entropy, DataProtectionScope.CurrentUser));
            string[] p = text.Split('|');
            Guid id;
            long s, l;
            if (p.Length != 4 || p[0] != "1" ||
                !long.TryParse(p[1], out s) || !long.TryParse(p[2], out l) ||
                !Guid.TryParse(p[3], out id))
                throw new InvalidDataException();
            TrialRecord r = new TrialRecord {
                Started = new DateTime(s, DateTimeKind.Utc),
                LastSeen = new DateTime(l, DateTimeKind.Utc),
                Id = p[3] };
            if (r.LastSeen < r.Started)
                throw new InvalidDataException();
            return r;
        }

        /// <summary>
        /// Loads both copies, merges them, evaluates the trial and persists the merged record to
        /// both places before returning the status.
        /// </summary>
        internal TrialStatus Open()
        {
            TrialRecord fromFile = null;
            TrialRecord fromRegistry = null;
            // Set when a copy exists but cannot be decoded, so a damaged store is told apart from
            // a first run.
            bool corrupted = false;
            if (File.Exists(file))
            {
                try { fromFile = Decode(File.ReadAllBytes(file)); }
                catch { corrupted = true; }
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                if (key != null && key.GetValue("TrialState") != null)
                {
                    try { fromRegistry = Decode(
                        (byte[])key.GetValue("TrialState")); }
                    catch { corrupted = true; }
                }
            }
            DateTime now = clock();
            TrialRecord merged;
            // With no readable copy, a new trial starts now, but only if nothing damaged was
            // found; otherwise deleting or corrupting the data would restart the trial.
            if (fromFile == null && fromRegistry == null)
            {
                if (corrupted)
                    throw new InvalidOperationException(
                        "Податоците за демо-периодот се оштетени. Повторната инсталација не го обновува демо-периодот.");
                merged = new TrialRecord {
                    Started = now, LastSeen = now,
                    Id = Guid.NewGuid().ToString("D") };
            }
            else
            {
                // Merge rule: the earliest Started wins, together with the latest LastSeen of the
                // two. Example: file started day 5 and seen day 8, registry started day 2 and seen
                // day 6; the result starts day 2, is seen day 8, and takes the registry Id.
                merged = fromFile ?? fromRegistry;
                if (fromRegistry != null)
                {
                    if (fromRegistry.Started < merged.Started)
                        merged = new TrialRecord {
                            Started = fromRegistry.Started,
                            LastSeen = merged.LastSeen > fromRegistry.LastSeen
                                ? merged.LastSeen : fromRegistry.LastSeen,
                            Id = fromRegistry.Id };
                    else if (fromRegistry.LastSeen > merged.LastSeen)
                        merged.LastSeen = fromRegistry.LastSeen;
                }
                // Makes sure the merged LastSeen is never earlier than the file copy's.
                if (fromFile != null && fromFile.LastSeen > merged.LastSeen)
                    merged.LastSeen = fromFile.LastSeen;
            }
            // Evaluates against the stored LastSeen before it is advanced; if the rollback check
            // throws, nothing is written.
            TrialStatus status = TrialPolicy.Evaluate(
                merged.Started, merged.LastSeen, now);
            // LastSeen only ever moves forward.
            if (now > merged.LastSeen)
                merged.LastSeen = now;
            // The same blob goes to both places, so the two copies agree after every successful
            // Open.
            byte[] blob = Encode(merged);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Writes to a uniquely named temporary file first, then replaces or moves it, so the
            // trial file is never left half-written.
            string temp = file + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temp, blob);
            if (File.Exists(file))
                File.Replace(temp, file, null);
            else
                File.Move(temp, file);
            // CreateSubKey opens the key, or creates it on first run.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                key.SetValue("TrialState", blob, RegistryValueKind.Binary);
            return status;
        }
    }

    /// <summary>
    /// Public entry point; last caches the status from the most recent Initialize.
    /// </summary>
    public static class Demo
    {
        private static TrialStatus last;

        /// <summary>
        /// Per-user local application data folder that holds both the licence and trial files.
        /// </summary>
        public static string Root
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "PELNELINKroenje");
            }
        }

        public static string DataDirectory
        {
            get { return Path.Combine(Root, "Data"); }
        }

        /// <summary>
        /// Each call rewrites the trial store and re-reads the licence. The named mutex in the
        /// session-local namespace keeps two processes from merging and writing the store at once.
        /// </summary>
        public static TrialStatus Initialize()
        {
            using (Mutex mutex = new Mutex(false,
                @"Local\PELNELINKroenjeDemoV1"))
            {
                bool owned = false;
                try
                {
                    // Waits up to ten seconds; an abandoned mutex still passes ownership to this
                    // thread, so it counts as acquired.
                    try { owned = mutex.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                        throw new InvalidOperationException(
                            "Демо-податоците се користат од друг процес. Обидете се повторно.");
                    last = new TrialRepository(Path.Combine(Root, "License", "trial.dat"),
                        "Software\\PELNELIN\\Kroenje",
                        delegate { return DateTime.UtcNow; }).Open();
                    // A valid licence replaces the trial status; otherwise the trial status comes
                    // back unchanged.
                    last = LicenseCore.Apply(last);
                    return last;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Re-evaluates rather than using the cache and throws a user-facing message with the
        /// expiry in local time.
        /// </summary>
        public static void AssertActive()
        {
            TrialStatus status = Initialize();
            if (status.Expired)
                throw new InvalidOperationException(
                    "Демо-периодот од 30 дена е истечен (" +
                    status.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") +
                    "). Внесете регистрациски клуч преку ДЕМО / РЕГИСТРАЦИЈА. Вашите проекти остануваат зачувани.");
        }

        /// <summary>
        /// Uses the cached status when there is one. A perpetual licence shows no date, so the
        /// DateTime.MaxValue expiry set by Apply is never formatted.
        /// </summary>
        public static string Description
        {
            get
            {
                TrialStatus status = last ?? Initialize();
                if (status.IsLicensed)
                    return "Регистрирано: " + status.Company +
                        (status.IsPerpetual ? " — без рок"
                            : " — до " + status.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy"));
                return "Демо: " + status.RemainingDays + " дена — до " +
                    status.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy");
            }
        }

        public static string DeviceCode { get { return LicenseCore.DeviceCode; } }

        public static string RegistrationProblem
        {
            get { return LicenseCore.Problem; }
        }

        /// <summary>
        /// Validates before writing, so a rejected key never replaces an existing licence file. The
        /// key is saved trimmed through a temporary file, then Initialize refreshes the cached
        /// status.
        /// </summary>
        public static void ImportLicense(string text)
        {
            LicenseCodec.Validate(text, LicenseCore.PublicXml, DeviceCode, DateTime.UtcNow);
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseCore.FilePath));
            string tmp = LicenseCore.FilePath + ".tmp";
            File.WriteAllText(tmp, text.Trim(), Encoding.UTF8);
            if (File.Exists(LicenseCore.FilePath)) File.Replace(tmp, LicenseCore.FilePath, null);
            else File.Move(tmp, LicenseCore.FilePath);
            Initialize();
        }

        /// <summary>
        /// Returns true when the trial or licence is active. Otherwise it shows the registration
        /// dialog and checks again, so true means a key was accepted in the meantime.
        /// </summary>
        public static bool EnsureStartup()
        {
            TrialStatus status = Initialize();
            if (!status.Expired) return true;
            ShowRegistration();
            return !Initialize().Expired;
        }

        public static void ShowRegistration()
        {
            using (RegistrationWindow win = new RegistrationWindow())
                win.ShowDialog();
        }
    }

    /// <summary>
    /// Decoded licence; a null ExpiresUtc means the licence has no end date.
    /// </summary>
    internal sealed class SignedLicense
    {
        internal string Company;
        internal DateTime IssuedUtc;
        internal DateTime? ExpiresUtc;
    }

    internal static class LicenseCodec
    {
        /// <summary>
        /// Trims and upper-cases the code, then requires "ASTP-" followed by four groups of four
        /// hex digits, so a pasted lower-case code still matches.
        /// </summary>
        internal static string NormalizeDevice(string device)
        {
            string n = (device ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(n, @"^ASTP-(?:[0-9A-F]{4}-){3}[0-9A-F]{4}$"))
                throw new InvalidOperationException(
                    "Невалидна шифра на компјутерот.");
            return n;
        }

        /// <summary>
        /// Issuing side: the payload is a tag, device, issue ticks, expiry ticks (0 for none) and
        /// Base64 company, joined by '|'. The company is Base64 and may not contain '|' or line
        /// breaks. The key is the tag, Base64 payload and Base64 RSA SHA-256 signature joined by
        /// '.'.
        /// </summary>
        internal static string Sign(
            string privateXml, string device, string company,
            DateTime? expires, DateTime now)
        {
            device = NormalizeDevice(device);
            company = (company ?? "").Trim();
            if (company.Length < 1 || company.Length > 120 ||
                Regex.IsMatch(company, @"[\r\n|]"))
                throw new InvalidOperationException(
                    "Внесете име на фирмата (до 120 знаци).");
            if (expires.HasValue && expires.Value <= now)
                throw new InvalidOperationException(
                    "Рокот мора да е во иднина.");
            string payload = "ASTKP1|" + device + "|" + now.Ticks + "|" +
                (expires.HasValue ? expires.Value.Ticks.ToString() : "0") + "|" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(company));
            byte[] data = Encoding.UTF8.GetBytes(payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // Keeps the imported key out of the machine's persistent key store.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(privateXml);
                return "ASTKP1." + Convert.ToBase64String(data) + "." +
                    Convert.ToBase64String(
                        rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256")));
            }
        }

        /// <summary>
        /// Checks in this order: size limit, three dot-separated parts, Base64, signature, then
        /// payload fields. Payload content is therefore only trusted after the signature matches
        /// the embedded public key.
        /// </summary>
        internal static SignedLicense Validate(
            string text, string publicXml, string device, DateTime now)
        {
            text = (text ?? "").Trim();
            if (text.Length > 16000)
                throw new InvalidOperationException(
                    "Невалиден регистрациски клуч.");
            string[] parts = text.Split('.');
            if (parts.Length != 3 || parts[0] != "ASTKP1")
                throw new InvalidOperationException(
                    "Клучот не е за PELNELIN Кроење.");
            byte[] data, sig;
            try
            {
                data = Convert.FromBase64String(parts[1]);
                sig = Convert.FromBase64String(parts[2]);
            }
            catch
            {
                throw new InvalidOperationException(
                    "Клучот е нецелосен или оштетен.");
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicXml);
                if (!rsa.VerifyData(data,
                    CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new InvalidOperationException(
                        "Регистрацискиот потпис не е исправен.");
            }
            string[] fields = Encoding.UTF8.GetString(data).Split('|');
            long issued, expiry;
            // Binds the key to this machine: the signed device must equal the normalised local
            // device code, and NormalizeDevice throws if the local code is malformed.
            if (fields.Length != 5 || fields[0] != "ASTKP1" ||
                fields[1] != NormalizeDevice(device) ||
                !long.TryParse(fields[2], out issued) ||
                !long.TryParse(fields[3], out expiry))
                throw new InvalidOperationException(
                    "Клучот не одговара на овој компјутер.");
            DateTime issuedAt = new DateTime(issued, DateTimeKind.Utc);
            DateTime? exp = expiry == 0
                ? (DateTime?)null : new DateTime(expiry, DateTimeKind.Utc);
            string company = Encoding.UTF8.GetString(
                Convert.FromBase64String(fields[4]));
            // An issue time more than five minutes in the future points to a clock set back.
            if (now.AddMinutes(5) < issuedAt)
                throw new InvalidOperationException(
                    "Проверете го датумот на компјутерот.");
            // A key expires at exactly its expiry instant; a signed expiry at or before issue is
            // also rejected.
            if (exp.HasValue && (exp.Value <= issuedAt || now >= exp.Value))
                throw new InvalidOperationException(
                    "Регистрацискиот клуч е истечен.");
            return new SignedLicense {
                Company = company, IssuedUtc = issuedAt, ExpiresUtc = exp
            };
        }
    }

    internal static class LicenseCore
    {
        /// <summary>
        /// Reads the embedded public key on every access; a missing resource makes every licence
        /// check fail with a message.
        /// </summary>
        internal static string PublicXml
        {
            get
            {
                using (Stream s = typeof(Demo).Assembly.GetManifestResourceStream(
                    "SolviFen.license-public.xml"))
                {
                    if (s == null)
                        throw new InvalidOperationException(
                            "Недостига јавниот регистрациски клуч.");
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8, true))
                        return r.ReadToEnd();
                }
            }
        }

        internal static string FilePath
        {
            get
            {
                return Path.Combine(Demo.Root,
                    "License", "activation.astlic");
            }
        }

        /// <summary>
        /// Derives the device code from the MachineGuid registry value, or from the machine name if
        /// that read fails or is empty. The id is prefixed, hashed with SHA-256, and the first 16
        /// upper-case hex characters are grouped 4-4-4-4, which matches NormalizeDevice.
        /// </summary>
        internal static string DeviceCode
        {
            get
            {
                string id = "";
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Cryptography"))
                        id = Convert.ToString(key.GetValue("MachineGuid", ""));
                }
                catch { }
                if (String.IsNullOrEmpty(id))
                    id = Environment.MachineName;
                string seed = "PELNELIN-KROENJE-2026-v1|" + id;
                string hash;
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(
                        Encoding.UTF8.GetBytes(seed))).Replace("-", "").Substring(0, 16);
                return "ASTP-" + hash.Substring(0, 4) + "-" +
                    hash.Substring(4, 4) + "-" + hash.Substring(8, 4) +
                    "-" + hash.Substring(12, 4);
            }
        }

        /// <summary>
        /// Message from the last failed licence check; Apply clears it on each call so stale errors
        /// disappear.
        /// </summary>
        internal static string Problem = "";

        /// <summary>
        /// With no licence file the trial stands. A valid licence gives Expired false whatever the
        /// trial says; a perpetual one has MaxValue expiry and int.MaxValue remaining days. Any
        /// failure keeps the trial and records the message in Problem.
        /// </summary>
        internal static TrialStatus Apply(TrialStatus trial)
        {
            Problem = "";
            if (!File.Exists(FilePath)) return trial;
            try
            {
                SignedLicense lic = LicenseCodec.Validate(File.ReadAllText(FilePath, Encoding.UTF8),
                    PublicXml, DeviceCode, DateTime.UtcNow);
                return new TrialStatus {
                    StartedUtc = trial.StartedUtc,
                    ExpiresUtc = lic.ExpiresUtc ?? DateTime.MaxValue,
                    Expired = false,
                    RemainingDays = lic.ExpiresUtc.HasValue ? (int)Math.Ceiling((lic.ExpiresUtc.Value - DateTime.UtcNow).TotalDays) : int.MaxValue,
                    IsLicensed = true,
                    Company = lic.Company,
                    IsPerpetual = !lic.ExpiresUtc.HasValue
                };
            }
            catch (Exception ex)
            {
                Problem = ex.Message;
                return trial;
            }
        }
    }

    /// <summary>
    /// Dialog for copying the device code and entering a key; the key box is shared by the
    /// file-open and activate handlers.
    /// </summary>
    internal sealed class RegistrationWindow : Form
    {
        private readonly TextBox key = new TextBox();
        private readonly Label status = new Label();

        internal RegistrationWindow()
        {
            Text = "PELNELIN Кроење — регистрација";
            ClientSize = new Size(620, 430);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10);
            Controls.Add(new Label { Text = "Регистрација за овој компјутер",
                Font = new Font("Segoe UI", 15, FontStyle.Bold), Location = new Point(20, 18), AutoSize = true });
            // Read-only, so the code can be selected but not edited.
            TextBox device = new TextBox { Text = Demo.DeviceCode, ReadOnly = true,
                Location = new Point(20, 65), Size = new Size(420, 28) };
            Controls.Add(device);
            Button copy = new Button { Text = "Копирај шифра", Location = new Point(450, 63), Size = new Size(150, 31) };
            copy.Click += delegate { Clipboard.SetText(Demo.DeviceCode); };
            Controls.Add(copy);
            Controls.Add(new Label { Text = "Испратете ја шифрата до издавачот. Добиениот клуч залепете го подолу\nили отворете ја добиената .astlic датотека.",
                Location = new Point(20, 108), Size = new Size(580, 48) });
            key.Multiline = true; key.ScrollBars = ScrollBars.Vertical;
            key.SetBounds(20, 162, 580, 120); Controls.Add(key);
            Button open = new Button { Text = "Отвори клуч...", Location = new Point(20, 296), Size = new Size(150, 34) };
            // Only loads the file text into the box; activation still needs the button.
            open.Click += delegate {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "PELNELIN регистрација (*.astlic)|*.astlic|Сите фајлови|*.*" })
                    if (dialog.ShowDialog() == DialogResult.OK) key.Text = File.ReadAllText(dialog.FileName);
            };
            Controls.Add(open);
            Button apply = new Button { Text = "АКТИВИРАЈ", Location = new Point(450, 296), Size = new Size(150, 34) };
            // On success the dialog closes with OK; on failure the message is shown and the dialog
            // stays open for another try.
            apply.Click += delegate {
                try { Demo.ImportLicense(key.Text); MessageBox.Show("Регистрацијата е успешна.", "PELNELIN Кроење"); DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Регистрација", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            Controls.Add(apply);
            status.SetBounds(20, 350, 580, 62); Controls.Add(status);
            // Shows the current status plus any licence problem; if Initialize throws, for example
            // on clock rollback, corrupted data or a busy mutex, that message is shown instead.
            try { Demo.Initialize(); status.Text = Demo.Description + (Demo.RegistrationProblem.Length > 0 ? "\n" + Demo.RegistrationProblem : ""); }
            catch (Exception ex) { status.Text = ex.Message; }
        }
    }
}

/// <summary>
/// Launcher: with /register it only shows the dialog; otherwise it gates on the trial or licence
/// and then runs the script.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms dialogs and the clipboard need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            if (args.Length > 0 && args[0] == "/register") { Demo.ShowRegistration(); return; }
            // Exits quietly when the user closes registration without activating.
            if (!Demo.EnsureStartup()) return;
            // A second check; if still expired it throws into the catch below, which shows the
            // message.
            Demo.AssertActive();
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string scriptPath = Path.Combine(exeDir, "KroenjeIverica.ps1");
            if (!File.Exists(scriptPath))
            {
                MessageBox.Show("Недостасува KroenjeIverica.ps1 во папката на програмата.", "PELNELIN Кроење", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Lets the script resolve relative paths against the program folder.
            Environment.CurrentDirectory = exeDir;
            InitialSessionState state = InitialSessionState.CreateDefault();
            // Applies only to this runspace, so the script runs whatever the machine's execution
            // policy is.
            state.ExecutionPolicy = ExecutionPolicy.Bypass;
            using (Runspace runspace = RunspaceFactory.CreateRunspace(state))
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    // Runs the script on this STA main thread so any forms it creates work.
                    runspace.ApartmentState = ApartmentState.STA;
                    runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                    runspace.Open();
                    ps.Runspace = runspace;
                    ps.AddCommand(scriptPath);
                    // Blocks until the script finishes.
                    ps.Invoke();
                    // Collects the errors the script reported, writes them to a log beside the
                    // executable and shows them.
                    if (ps.HadErrors)
                    {
                        StringBuilder message = new StringBuilder("Грешка при извршување на програмата:\n");
                        foreach (ErrorRecord err in ps.Streams.Error)
                        {
                            message.AppendLine(err.ToString());
                        }
                        File.WriteAllText(Path.Combine(exeDir, "PELNELIN-error.log"), message.ToString(), Encoding.UTF8);
                        MessageBox.Show(message.ToString(), "PELNELIN Кроење", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure to write the log is ignored so the message box still appears.
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELNELIN-error.log"), ex.ToString(), Encoding.UTF8); }
            catch { }
            MessageBox.Show(ex.Message, "PELNELIN Кроење", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
