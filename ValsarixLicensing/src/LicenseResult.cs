/*
 * Pairs a license state with optional token details and a user-facing message.
 */
namespace Valsarix.Licensing;

public sealed record LicenseResult(LicenseState State, LicenseInfo? Info, string? Mensaje);
