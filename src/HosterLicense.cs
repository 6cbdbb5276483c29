/*
 * Holds a license for one installation, optionally a trial with an expiry.
 */
namespace TordaLio;

public sealed record HosterLicense(string LicenseId, string Company, string InstallationId, bool IsTrial = false, DateTimeOffset? ExpiresUtc = null);
