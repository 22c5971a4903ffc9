/*
 * Models a discount agreement whose Tipo decides how Valor is read, plus a recorded payment made
 * against one agreement.
 */
namespace Torrilia.Core.Models;

public class Convenio
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public TipoConvenio Tipo { get; set; }
    public decimal Valor { get; set; } = 1;
    public string? Telefono { get; set; }
    public bool Activo { get; set; } = true;

    /// <summary>
    /// Descripcion formats Valor according to Tipo. For example, Horas with Valor 2 gives "Cubre 2
    /// h (tarifa normal)", and an unlisted Tipo gives an empty string.
    /// </summary>
    public string Descripcion => Tipo switch
    {
        TipoConvenio.Horas => $"Cubre {Valor:0.#} h (tarifa normal)",
        TipoConvenio.Porcentaje => $"{Valor:0.#}% de descuento",
        TipoConvenio.Monto => $"${Valor:0.00} de descuento",
        TipoConvenio.TarifaPlana => $"Cliente paga ${Valor:0.00} fijo",
        _ => "",
    };
}

/// <summary>
/// Pago registrado de un convenio: vigencia opcional (Desde/Hasta) y número de boletos.
/// </summary>
public class PagoConvenio
{
    public long Id { get; set; }
    public long ConvenioId { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public int Boletos { get; set; }
    public long? TurnoId { get; set; }
}
