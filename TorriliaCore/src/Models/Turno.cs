namespace Torrilia.Core.Models;

/// <summary>Periodo de caja de un operador (abrir → cerrar).</summary>
public class Turno
{
    public long Id { get; set; }
    public long UsuarioId { get; set; }
    public DateTime Apertura { get; set; }
    public DateTime? Cierre { get; set; }
    public decimal FondoInicial { get; set; }
    public decimal? EfectivoContado { get; set; }

    /// <summary>
    /// A shift stays open until a close time is recorded.
    /// </summary>
    public bool Abierto => Cierre is null;
}
