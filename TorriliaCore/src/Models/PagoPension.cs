namespace Torrilia.Core.Models;

/// <summary>Cobro de la mensualidad: registra un periodo nuevo y el tiempo extendido.</summary>
public class PagoPension
{
    public long Id { get; set; }
    public long PensionId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    /// <summary>
    /// The plan's new end date after this payment.
    /// </summary>
    public DateTime NuevaVigencia { get; set; }
    public long TurnoId { get; set; }
}
