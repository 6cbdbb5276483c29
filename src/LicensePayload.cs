/*
 * Versioned license data for one installation, with its issue time.
 */
namespace TordaLio;

public sealed record LicensePayload(int Version, string LicenseId, string Company, string InstallationId, DateTimeOffset IssuedUtc);
