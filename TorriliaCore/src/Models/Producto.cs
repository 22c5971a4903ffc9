namespace Torrilia.Core.Models;

/// <summary>Artículo de la tienda del estacionamiento (boletos, gorras, refresco...).</summary>
public class Producto
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Codigo { get; set; }       // opcional (código de barras)
    public decimal Precio { get; set; }
    public decimal Costo { get; set; }        // informativo, opcional
    /// <summary>
    /// Stock is stored as a decimal, so fractional quantities are allowed.
    /// </summary>
    public decimal Existencia { get; set; }
    public decimal StockMinimo { get; set; }  // alerta si existencia baja de aquí (0 = sin alerta)
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.Now;

    /// <summary>
    /// Stock equal to the minimum already counts as low.
    /// </summary>
    public bool StockBajo => StockMinimo > 0 && Existencia <= StockMinimo;
}

/// <summary>Línea del carrito de venta.</summary>
public class CarritoItem
{
    public long? ProductoId { get; set; }      // null = concepto libre
    public string Descripcion { get; set; } = "";
    public decimal Cantidad { get; set; } = 1;
    public decimal PrecioUnit { get; set; }
    /// <summary>
    /// Computed from quantity and unit price each time, never stored.
    /// </summary>
    public decimal Importe => Cantidad * PrecioUnit;
}

/// <summary>Venta registrada de la tienda (ingreso de caja).</summary>
public class Venta
{
    public long Id { get; set; }
    public string Folio { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal Total { get; set; }
    public decimal? EfectivoRecibido { get; set; }
    /// <summary>
    /// Null together with the cash received when no cash was recorded.
    /// </summary>
    public decimal? Cambio { get; set; }
    public long? UsuarioId { get; set; }
    public long? TurnoId { get; set; }
}
