/*
 * Checks licensing: a trial request refused by the local licence server program, no licence
 * without a stored activation, token validation against a key made in the test, and machine
 * records that must not load.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TordaLio.Tests;

public class LicenseTests
{
    private const string Id = "1A2B-3C4D-5E6F-7A8B-9C0D-1E2F";

    [Fact]
    public async Task TrialRequestIsRefusedByTheLicenceStandIn()
    {
        // A random port avoids a fixed one; the environment variable then points LicenseService at
        // it for the whole process.
        var prefix = $"http://localhost:{Random.Shared.Next(20000, 40000)}/";
        using var server = LicenseServer.Program.Start(prefix);
        Environment.SetEnvironmentVariable("TORDALIO_LICENSE_SERVER", prefix);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.StartTrialAsync(Id));

        // The server's JSON error text is expected as the exception message, and a malformed ID is
        // expected to fail with InvalidDataException instead.
        Assert.Equal(LicenseServer.Program.Refusal, error.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => LicenseService.StartTrialAsync("not-an-id"));
    }

    [Fact]
    public void StartWithoutAStoredActivationHasNoLicence() => Assert.Null(LicenseService.LoadValidLicense());

    [Fact]
    public void TokensAreRefusedWhenForgedExpiredTooLongOrForAnotherComputer()
    {
        // A key made here signs the made-up tokens; the product's own key is never used to sign.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        // Builds prefix.payload.signature, each part base64url without padding, signing the JSON
        // with P-256 and SHA-256 in fixed-field form.
        string Token(string prefix, object payload)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            var signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            static string Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"{prefix}.{Url(bytes)}.{Url(signature)}";
        }
        var now = DateTimeOffset.UtcNow;
        var paid = Token("THP1", new LicensePayload(1, "L-1", "Club", Id, now));
        var trial = Token("THP2", new TrialLicensePayload(2, "T-1", "Club", Id, now, now.AddDays(10)));

        // The lower-case ID passing shows IDs are compared ignoring case.
        Assert.Equal(new HosterLicense("L-1", "Club", Id), LicenseService.ValidateTokenUsingKey(paid, Id.ToLowerInvariant(), publicKey));
        Assert.True(LicenseService.ValidateTokenUsingKey(trial, Id, publicKey)!.IsTrial);
        // With ValidateToken's built-in key, the token signed here is refused.
        Assert.Null(LicenseService.ValidateToken(paid, Id));
        Assert.Null(LicenseService.ValidateTokenUsingKey(paid, "0000-0000-0000-0000-0000-0000", publicKey));
        Assert.Null(LicenseService.ValidateTokenUsingKey(Token("THP2", new TrialLicensePayload(2, "T-1", "Club", Id, now.AddDays(-11), now.AddMinutes(-1))), Id, publicKey));
        // A trial lasting ten days is accepted above, but two minutes more is refused, as are an
        // expired trial, a blank name and a changed signature tail.
        Assert.Null(LicenseService.ValidateTokenUsingKey(Token("THP2", new TrialLicensePayload(2, "T-1", "Club", Id, now, now.AddDays(10).AddMinutes(2))), Id, publicKey));
        Assert.Null(LicenseService.ValidateTokenUsingKey(Token("THP1", new LicensePayload(1, "L-1", " ", Id, now)), Id, publicKey));
        Assert.Null(LicenseService.ValidateTokenUsingKey(paid[..^4] + "AAAA", Id, publicKey));
    }

    [Fact]
    public void MachineRecordBoundToAnotherComputerOrCorruptDoesNotLoad()
    {
        using var files = new TestFiles();
        // The validator accepts anything, so Load can fail only on the binding or the files.
        var store = new MachineLicenseStore(files.Root, "GUID-OF-THIS-PC", (_, _) => new HosterLicense("L", "C", Id));
        File.WriteAllText(store.FilePath, JsonSerializer.Serialize(new MachineActivation("ANOTHER-BINDING", "machine", "seed", "AAAA")));
        File.WriteAllText(store.FilePath + ".last-good", "{ not json");

        // Neither the record bound to another binding nor the unparsable .last-good backup may
        // load.
        Assert.Null(store.Load());
        Assert.NotEqual(MachineLicenseStore.Id("machine", "seed"), MachineLicenseStore.Id("repair", "seed"));
    }
}
