namespace Torrilia.Core.Models;

/// <summary>Suscripción mensual: el auto entra sin ticket mientras esté al corriente.</summary>
public class Pension
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";          // cliente/empresa
    public string Placa { get; set; } = "";           // para reconocer al vehículo
    public string? Telefono { get; set; }
    public decimal TarifaMensual { get; set; }
    public DateTime VigenteHasta { get; set; }        // fecha límite (incluida)
    public bool Activo { get; set; } = true;

    /// <summary>
    /// Only the date is compared, so the plan stays valid for the whole final day.
    /// </summary>
    public bool AlCorriente => Activo && VigenteHasta.Date >= DateTime.Today;
}
