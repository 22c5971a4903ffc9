namespace Torrilia.Core.Services;

/// <summary>Resultado del cálculo de una estancia: horas cobradas, precio aplicado y total.</summary>
public record Cobro(TimeSpan Estancia, int HorasCobradas, decimal PrecioHora, decimal Total, string? Evento)
{
    /// <summary>
    /// True when the stay was priced by an event fare rather than the normal hourly price.
    /// </summary>
    public bool EsEvento => Evento is not null;
}
