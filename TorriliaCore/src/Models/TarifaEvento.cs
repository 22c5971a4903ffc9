namespace Torrilia.Core.Models;

/// <summary>Tarifa de evento: durante su rango de fechas se cobra su precio por hora.</summary>
public class TarifaEvento
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public DateTime Desde { get; set; }
    /// <summary>
    /// Both ends are inclusive in the price lookup.
    /// </summary>
    public DateTime Hasta { get; set; }
    public decimal PrecioHora { get; set; }
    public bool Activo { get; set; } = true;
}
