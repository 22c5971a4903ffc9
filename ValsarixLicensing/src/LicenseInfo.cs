namespace Valsarix.Licensing;

/// <summary>Datos embebidos en una licencia firmada.</summary>
public sealed record LicenseInfo(string MachineId, LicensePlan Plan, DateOnly? Vigencia, string Cliente, string Producto);
