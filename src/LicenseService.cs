/*
 * Decides whether this computer holds a usable activation and records new ones. A token has three
 * dot-separated parts, and its signed payload is checked against the embedded public key and this
 * computer's installation ID. That ID comes from a MachineLicenseStore built from the shared
 * activation folder and the registry machine GUID. LoadValidLicense prefers the machine-wide
 * record and otherwise promotes a valid per-user license.token into it. Every accepted trial then
 * passes a clock check that stores its latest use time, encrypted for the local machine.
 * StartTrialAsync posts the ID online, verifies the returned code and saves it through SaveToken.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TordaLio;

public static class LicenseService
{
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1hqRZjSNLcsh6Teu+hKI2kxH0K03
IDPuQgSQuwK0lOkqvVpSKctvEoC+Hgu5PO59HT7gVeCLH8KsS5ZSdnl+mA==
-----END PUBLIC KEY-----
""";

    // Shared by every Windows account, so the trial cannot be reset by changing users.
    public static string MachineActivationFolder { get; } = ResolveMachineActivationFolder();
    /// <summary>
    /// One client serves the whole process, and a trial request with no answer within 20 seconds
    /// fails with an exception instead of waiting.
    /// </summary>
    private static readonly HttpClient TrialClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The licence server's address; TORDALIO_LICENSE_SERVER points a run at another one.
    /// </summary>
    private static string LicenseServer => Environment.GetEnvironmentVariable("TORDALIO_LICENSE_SERVER") ?? "https://licensing.example/";

    /// <summary>
    /// The trial clock lives in the per-account profile folder, while the activation itself lives
    /// in the machine folder.
    /// </summary>
    private static string TrialClockPath => Path.Combine(ProfileFolder, "trial-clock.bin");
    private static string ProfileFolder => Path.Combine(IntegrationPaths.Root, "TordaLio");
    private static string LicensePath => Path.Combine(ProfileFolder, "license.token");

    private static string MachineGuid()
    {
        // A missing value or a failed registry read gives an empty string, which LegacyIdentity
        // treats as no machine GUID, so it falls back to seed files.
        try { return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? ""; }
        catch { return ""; }
    }

    // Normal installs use ProgramData. When that folder cannot be written,
    // fall back to this account's LocalAppData.
    private static string ResolveMachineActivationFolder()
    {
        string commonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TordaLio", "Activation");
        try
        {
            // Creating and deleting a uniquely named probe proves write access, so a folder that
            // exists but is read-only for this account is not chosen; the result is resolved once
            // per process.
            Directory.CreateDirectory(commonFolder);
            string probe = Path.Combine(commonFolder, $".access-check-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok"); File.Delete(probe);
            return commonFolder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TordaLio", "Activation");
        }
    }

    /// <summary>
    /// A new store is built on each call, so the machine GUID is read from the registry each time.
    /// </summary>
    private static MachineLicenseStore Store() => new(MachineActivationFolder, MachineGuid(), ValidateToken);

    public static string GetInstallationId()
    {
        // The ID shown comes from the same identity that SaveToken binds to, so a code issued for
        // it validates on save; when no identity exists yet, this creates a fallback seed.
        var (kind, seed) = Store().IdentityForActivation(ProfileFolder);
        return MachineLicenseStore.Id(kind, seed);
    }

    public static HosterLicense? LoadValidLicense()
    {
        var store = Store();
        var machineLicense = store.Load();
        // A machine record takes priority over the per-user file, but a trial still goes through
        // the clock check.
        if (machineLicense != null) return AcceptStoredLicense(machineLicense.Value.License);
        try
        {
            if (!File.Exists(LicensePath)) return null;
            // The legacy identity is used here rather than IdentityForActivation, so loading never
            // creates a new seed.
            var identity = store.LegacyIdentity(ProfileFolder);
            if (identity == null) return null;
            string token = File.ReadAllText(LicensePath).Trim();
            var license = ValidateToken(token, MachineLicenseStore.Id(identity.Value.Kind, identity.Value.Seed));
            if (license != null)
            {
                // Copying a valid per-user token into the machine store lets later loads take the
                // machine-record path.
                try { store.Save(identity.Value.Kind, identity.Value.Seed, token); }
                // Keep the existing per-user activation until an administrator-prepared
                // installation can store it machine-wide for every Windows account.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
            }
            return license == null ? null : AcceptStoredLicense(license);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static bool PrepareMachineActivation()
    {
        // Grants the built-in Users group Modify on the activation folder, inherited by files and
        // subfolders, so any account can later write the machine record; changing the folder's
        // access control needs the right to do so.
        Directory.CreateDirectory(MachineActivationFolder);
        var directory = new DirectoryInfo(MachineActivationFolder);
        var security = directory.GetAccessControl();
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            System.Security.AccessControl.FileSystemRights.Modify,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        directory.SetAccessControl(security);

        var store = Store();
        // Returns true when a machine record already exists, and otherwise true only if some
        // profile's token could be migrated.
        if (store.Load() != null) return true;

        // The current profile comes first, then every profile listed in the registry, mapped to
        // its AppData\Local\TordaLio folder; repeats are removed below, ignoring case.
        var profileFolders = new List<string> { ProfileFolder };
        using (var profileList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                   @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
        {
            foreach (string sid in profileList?.GetSubKeyNames() ?? [])
            {
                using var profile = profileList.OpenSubKey(sid);
                if (profile?.GetValue("ProfileImagePath") is string imagePath)
                    profileFolders.Add(Path.Combine(Environment.ExpandEnvironmentVariables(imagePath),
                        "AppData", "Local", "TordaLio"));
            }
        }

        // Preserve an existing repair code instead of starting a new trial when
        // another Windows user already used the software on this computer.
        foreach (string profileFolder in profileFolders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The first profile whose token validates wins, and errors in one profile are skipped
            // so the rest are still tried.
            try { if (store.Migrate(profileFolder)) return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.Security.Cryptography.CryptographicException) { }
        }
        return false;
    }

    public static HosterLicense? ValidateToken(string token, string installationId)
    {
        return ValidateTokenUsingKey(token, installationId, PublicKeyPem);
    }

    public static async Task<HosterLicense> StartTrialAsync(string installationId)
    {
        // The ID must be six groups of four hex digits joined by hyphens, the shape
        // MachineLicenseStore.Id produces.
        if (!Regex.IsMatch(installationId, "^[0-9A-Fa-f]{4}(?:-[0-9A-Fa-f]{4}){5}$"))
            throw new InvalidDataException("The computer installation ID is not valid.");
        using var response = await TrialClient.PostAsJsonAsync(
            LicenseServer + "api/trial", new { installationId });
        // The body is read before the status check so a server error message can be shown; a body
        // that is not JSON throws here instead.
        var result = await response.Content.ReadFromJsonAsync<TrialStartResponse>();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(result?.Error ?? "The free trial could not be started. Check your internet connection and try again.");
        var license = string.IsNullOrWhiteSpace(result?.Code)
            ? null : ValidateToken(result!.Code, installationId);
        // A valid paid code is refused here as well, because only a trial is expected.
        if (license == null || !license.IsTrial)
            throw new InvalidDataException("The trial response could not be verified. Please try again or contact support.");
        // SaveToken validates again against this computer's own ID, so it throws if the ID passed
        // in was a different one.
        SaveToken(result!.Code);
        return license;
    }

    private sealed record TrialStartResponse(string? Code, string? Error);

    private static HosterLicense? AcceptStoredLicense(HosterLicense license)
    {
        // A trial is rejected when the clock has gone back more than a few minutes
        // before its last recorded use; a paid code is unaffected.
        if (!license.IsTrial) return license;
        var now = DateTimeOffset.UtcNow;
        try
        {
            if (File.Exists(TrialClockPath))
            {
                // The file holds base64 of the eight tick bytes encrypted for the machine; a
                // corrupt or unreadable file throws and the trial is rejected in the catch.
                long ticks = BitConverter.ToInt64(ProtectedData.Unprotect(
                    Convert.FromBase64String(File.ReadAllText(TrialClockPath).Trim()),
                    null, DataProtectionScope.LocalMachine), 0);
                var last = new DateTimeOffset(ticks, TimeSpan.Zero);
                // If the last use is stored as 12:00, a clock at 11:56 is accepted and one at
                // 11:54 is rejected, and a rejection leaves the stored time unchanged.
                if (now < last - TimeSpan.FromMinutes(5))
                    return null;
            }
            // Each accepted use overwrites the stored time with now, so the mark can also move
            // back by up to the five-minute tolerance.
            var data = ProtectedData.Protect(BitConverter.GetBytes(now.UtcTicks),
                null, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(ProfileFolder);
            File.WriteAllText(TrialClockPath, Convert.ToBase64String(data), new UTF8Encoding(false));
            return license;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
                                  or FormatException or ArgumentException)
        {
            // If this computer's trial-time protection is unavailable, fail towards
            // authorisation problems rather than silently granting unlimited trial use.
            return null;
        }
    }

    /// <summary>
    /// A token is a prefix, a payload and a signature, the last two in base64url. The ECDSA
    /// signature over the raw payload bytes, in fixed-field form with SHA-256, must verify before
    /// any JSON is parsed. THP1 yields a paid license and THP2 a trial, and any exception gives
    /// null.
    /// </summary>
    internal static HosterLicense? ValidateTokenUsingKey(string token, string installationId, string publicKey)
    {
        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length != 3 || parts[0] is not ("THP1" or "THP2")) return null;
            byte[] payloadBytes = FromBase64Url(parts[1]);
            byte[] signature = FromBase64Url(parts[2]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKey);
            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            if (parts[0] == "THP1")
            {
                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
                // IDs are compared after removing every non-hex character and ignoring case, so
                // hyphens do not matter.
                if (payload == null || payload.Version != 1 ||
                    !string.Equals(NormalizeId(payload.InstallationId), NormalizeId(installationId), StringComparison.OrdinalIgnoreCase)) return null;
                if (string.IsNullOrWhiteSpace(payload.LicenseId) || string.IsNullOrWhiteSpace(payload.Company)) return null;
                return new HosterLicense(payload.LicenseId, payload.Company, payload.InstallationId, false, null);
            }
            var trial = JsonSerializer.Deserialize<TrialLicensePayload>(payloadBytes);
            // A trial must still be unexpired and must expire after it was issued, lasting at most
            // ten days and one minute. A span of exactly ten days and one minute passes, while ten
            // days and two minutes is rejected.
            if (trial == null || trial.Version != 2 || trial.ExpiresUtc <= DateTimeOffset.UtcNow ||
                trial.ExpiresUtc <= trial.IssuedUtc ||
                trial.ExpiresUtc - trial.IssuedUtc > TimeSpan.FromDays(10).Add(TimeSpan.FromMinutes(1)) ||
                !string.Equals(NormalizeId(trial.InstallationId), NormalizeId(installationId), StringComparison.OrdinalIgnoreCase)) return null;
            if (string.IsNullOrWhiteSpace(trial.LicenseId) || string.IsNullOrWhiteSpace(trial.Company)) return null;
            return new HosterLicense(trial.LicenseId, trial.Company, trial.InstallationId, true, trial.ExpiresUtc);
        }
        catch { return null; }
    }

    // Save a newly supplied or trial activation to the machine store and the per-user copy.
    public static void SaveToken(string token)
    {
        var store = Store();
        var (kind, seed) = store.IdentityForActivation(ProfileFolder);
        // Validation comes before both writes, so an invalid code leaves the existing files
        // untouched.
        if (ValidateToken(token, MachineLicenseStore.Id(kind, seed)) == null)
            throw new InvalidDataException("That activation code is not valid for this computer.");
        // A failure in the machine store reaches the caller, and the per-user copy is then not
        // written.
        store.Save(kind, seed, token);
        // LicensePath is the previous per-user location, which the same account continues to read.
        try
        {
            Directory.CreateDirectory(ProfileFolder);
            // The write goes to a temp file and is then moved over the old token so no
            // half-written token is left. A failure here is ignored because the machine record is
            // already saved.
            string temp = LicensePath + ".tmp";
            File.WriteAllText(temp, token.Trim(), new UTF8Encoding(false));
            File.Move(temp, LicensePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Restores the standard base64 alphabet and padding, so a 22-character part gets two '=' signs
    /// and becomes 24 characters.
    /// </summary>
    private static byte[] FromBase64Url(string value) =>
        Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));

    /// <summary>
    /// Keeps only hex digits, so "1a2b-3C4D" becomes "1a2b3C4D".
    /// </summary>
    private static string NormalizeId(string value) =>
        new string(value.Where(Uri.IsHexDigit).ToArray());
}
