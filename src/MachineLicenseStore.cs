/*
 * Keeps one machine-wide activation record in a JSON file. The record holds the token encrypted
 * for the local machine, the identity kind and seed its installation ID comes from, and a hash
 * bound to the machine GUID. Save validates the token, writes through a temp file and then copies
 * the result to a .last-good file. Migrate and LegacyIdentity promote older per-profile files, and
 * IdentityForActivation picks the identity that new codes are bound to.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TordaLio;

internal sealed record MachineActivation(string MachineBinding, string Kind, string Seed, string ProtectedToken);

internal sealed partial class MachineLicenseStore
{
    private string folder, machineGuid;
    private Func<string, string, HosterLicense?> validate;

    public MachineLicenseStore(string folder, string machineGuid, Func<string, string, HosterLicense?> validate)
    {
        this.folder = folder;
        this.machineGuid = machineGuid;
        this.validate = validate;
    }

    internal string FilePath => Path.Combine(folder, "machine-activation.json");

    /// <summary>
    /// The GUID is trimmed and upper-cased before hashing, so its case and surrounding spaces do
    /// not change the binding.
    /// </summary>
    private string Binding => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        "THP-machine|" + machineGuid.Trim().ToUpperInvariant())));

    internal static string Id(string kind, string seed)
    {
        // Repair seeds use a different prefix, so the same seed gives a different ID for each
        // kind.
        string payload = kind == "repair" ? $"TordaLio|repair|{seed}" : $"TordaLio|{seed}";
        // The first 12 hash bytes become 24 hex characters, which are then split into six groups
        // of four.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)).AsSpan(0, 12));
        return string.Join("-", Enumerable.Range(0, 6).Select(i => id.Substring(i * 4, 4)));
    }

    internal void Save(string kind, string seed, string token)
    {
        if (validate(token, Id(kind, seed)) == null)
            throw new InvalidDataException("Activation is not valid for this computer.");
        Directory.CreateDirectory(folder);
        var protectedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(token.Trim()), null, DataProtectionScope.LocalMachine);
        var activation = new MachineActivation(Binding, kind, seed, Convert.ToBase64String(protectedToken));
        // A unique temp name keeps concurrent saves apart, and the finally removes the temp file
        // if the move did not happen.
        string temp = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(activation), new UTF8Encoding(false));
            File.Move(temp, FilePath, true);
            File.Copy(FilePath, FilePath + ".last-good", true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads the record that Save writes, falling back to the .last-good copy. A record bound to
    /// another machine GUID, or whose token no longer validates for its identity, gives null.
    /// </summary>
    internal (MachineActivation Activation, HosterLicense License)? Load()
    {
        foreach (string path in new[] { FilePath, FilePath + ".last-good" })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var activation = JsonSerializer.Deserialize<MachineActivation>(File.ReadAllText(path));
                if (activation == null || activation.MachineBinding != Binding) continue;
                string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(activation.ProtectedToken), null, DataProtectionScope.LocalMachine));
                var license = validate(token, Id(activation.Kind, activation.Seed));
                if (license != null) return (activation, license);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                           or CryptographicException or FormatException or PlatformNotSupportedException) { }
        }
        return null;
    }

    internal bool Migrate(string profileFolder)
    {
        // An existing machine record counts as success without reading the profile.
        if (Load() != null) return true;
        string legacyPath = Path.Combine(profileFolder, "license.token");
        if (!File.Exists(legacyPath)) return false;
        var identity = LegacyIdentity(profileFolder);
        if (identity == null) return false;
        string token = File.ReadAllText(legacyPath).Trim();
        if (validate(token, Id(identity.Value.Kind, identity.Value.Seed)) == null) return false;
        Save(identity.Value.Kind, identity.Value.Seed, token);
        return true;
    }

    internal (string Kind, string Seed)? LegacyIdentity(string profileFolder)
    {
        string repairPath = Path.Combine(profileFolder, "registration-repair.seed");
        // A repair seed takes priority over the machine GUID, and a malformed one returns null
        // instead of falling through.
        if (File.Exists(repairPath))
        {
            string repairSeed = File.ReadAllText(repairPath).Trim();
            return Guid.TryParseExact(repairSeed, "N", out _) ? ("repair", repairSeed) : null;
        }
        // A non-blank registry GUID is used before any device.seed file.
        if (!string.IsNullOrWhiteSpace(machineGuid)) return ("machine", machineGuid);
        string seedPath = Path.Combine(profileFolder, "device.seed");
        if (!File.Exists(seedPath)) return null;
        string seed = File.ReadAllText(seedPath).Trim();
        return Guid.TryParseExact(seed, "N", out _) ? ("fallback", seed) : null;
    }

    // Reuses the stored identity when present; otherwise creates one, including on first activation.
    internal (string Kind, string Seed) IdentityForActivation(string profileFolder)
    {
        var current = Load();
        if (current != null) return (current.Value.Activation.Kind, current.Value.Activation.Seed);
        var legacy = LegacyIdentity(profileFolder);
        if (legacy != null) return legacy.Value;

        // With no identity anywhere, device.seed is created once in the machine folder; the move
        // does not overwrite, so if another process created the file first, that file is kept and
        // read.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "device.seed");
        if (!File.Exists(path))
        {
            string temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temp, Guid.NewGuid().ToString("N"));
                try { File.Move(temp, path, false); }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        string seed = File.ReadAllText(path).Trim();
        // A corrupt seed file stops activation instead of silently being replaced.
        if (!Guid.TryParseExact(seed, "N", out _))
            throw new InvalidDataException("The computer registration file could not be read. Contact support.");
        return ("fallback", seed);
    }
}
