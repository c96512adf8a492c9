/*
 * Result of a license check, with state attached only when supplied.
 */
namespace VltkControlCenter.Licensing;

public sealed record LicenseValidation(bool Allowed, bool Offline, string Message, LicenseState? State = null);
