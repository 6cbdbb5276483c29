/*
 * Versioned trial license data for one installation, with issue and expiry times.
 */
namespace TordaLio;

public sealed record TrialLicensePayload(int Version, string LicenseId, string Company, string InstallationId, DateTimeOffset IssuedUtc, DateTimeOffset ExpiresUtc);
