/*
 * Records one parking stay from entry to its close, with its charge, the shifts involved, any
 * agreement or pension link, and vehicle details.
 */
namespace Torrilia.Core.Models;

public class Movimiento
{
    public long Id { get; set; }
    public string Folio { get; set; } = "";
    public DateTime Entrada { get; set; }
    /// <summary>
    /// Salida is nullable, so a stay can exist without an exit time.
    /// </summary>
    public DateTime? Salida { get; set; }
    public decimal? Monto { get; set; }
    public long TurnoEntradaId { get; set; }
    public long? TurnoCobroId { get; set; }
    public int Reimpresiones { get; set; }
    public bool Extraviado { get; set; }
    /// <summary>
    /// PensionId and ConvenioId are both nullable, so a stay may carry neither link, one, or both.
    /// </summary>
    public long? PensionId { get; set; }
    public long? ConvenioId { get; set; }
    public decimal? MontoConvenio { get; set; }
    public string? MotivoCierre { get; set; } // NULL=cobro normal, "Extravio", "Salida forzada"
    public long? CerradoPor { get; set; }
    // Datos del vehículo capturados en la entrada
    public string? Placa { get; set; }
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    public string? Color { get; set; }
}
