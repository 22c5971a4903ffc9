/*
 * Records shop sales in SQLite and reads them back. RegistrarVenta is the writer: inside one
 * transaction it checks stock, inserts the sale header, replaces its folio with the id, and then,
 * for each line, inserts the item, lowers the product's stock and logs a negative inventory
 * movement. PorId, ItemsDe and ResumenDeTurno each open their own connection. Money and quantities
 * are decimals in C# but are stored as doubles and converted back on read.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

/// <summary>Ventas diarias de la tienda: cabecera (total, efectivo recibido, cambio) y sus renglones.
/// Cada renglón guarda una copia: descripción + cantidad + precio al momento de la venta.</summary>
public class VentaRepository
{
    private readonly Database _db;
    /// <summary>
    /// Value written to inventario_mov.tipo for movements that come from a sale.
    /// </summary>
    private const int TipoVenta = 0;

    public VentaRepository(Database db) => _db = db;

    /// <summary>Registra una venta completa (cabecera + renglones) y descuenta existencias en una sola transacción SQLite.
    /// Lanza si el carrito está vacío o si algún renglón con producto excedería la existencia y <paramref name="permitirStockNegativo"/> es false.</summary>
    public Venta RegistrarVenta(long turnoId, IEnumerable<CarritoItem> items, long? usuarioId = null,
        decimal? efectivoRecibido = null, bool permitirStockNegativo = false)
    {
        // Null items count as an empty cart. Lines with zero or negative quantity are dropped
        // before totals, stock and inserts, so a cart with only such lines throws on the next
        // line.
        var lista = (items ?? Enumerable.Empty<CarritoItem>()).Where(i => i.Cantidad > 0).ToList();
        if (lista.Count == 0) throw new InvalidOperationException("La venta no tiene productos.");
        decimal total = lista.Sum(i => i.Importe);
        // Change is cash received minus total: 200 received on a 173.50 total gives 26.50. Without
        // efectivoRecibido, both cash columns are stored as NULL.
        decimal? cambio = efectivoRecibido.HasValue ? efectivoRecibido.Value - total : null;
        var ahora = DateTime.Now;

        using var conn = _db.Abrir();
        // Every write below runs under this transaction, which commits only at the end. An
        // exception before Commit leaves nothing written, because disposing an uncommitted
        // transaction rolls it back.
        using var tx = conn.BeginTransaction();

        if (!permitirStockNegativo)
        {
            // Lines are grouped by product so that split lines add up: lines of 2 and 3 units need
            // 5 in stock, and with 4 available the sale throws. Free-text lines without a
            // ProductoId skip this check.
            foreach (var grupo in lista.Where(i => i.ProductoId.HasValue).GroupBy(i => i.ProductoId!.Value))
            {
                decimal pedido = grupo.Sum(i => i.Cantidad);
                using var chk = conn.CreateCommand();
                chk.CommandText = "SELECT existencia, nombre FROM productos WHERE id = $id;";
                chk.Parameters.AddWithValue("$id", grupo.Key);
                using var rd = chk.ExecuteReader();
                // A product id that is not found in productos is not checked and does not throw.
                if (rd.Read())
                {
                    decimal disponible = (decimal)rd.GetDouble(0);
                    if (disponible < pedido)
                        throw new InvalidOperationException($"No hay existencia suficiente de «{rd.GetString(1)}» (quedan {disponible:0.##}, pediste {pedido:0.##}).");
                }
            }
        }

        long ventaId;
        using (var cmd = conn.CreateCommand())
        {
            // A random hex folio fills the column at insert time, before the id exists. The next
            // command overwrites it with the id as text, so sale 57 gets folio "57".
            cmd.CommandText = @"INSERT INTO ventas (folio, fecha, total, efectivo_recibido, cambio, usuario_id, turno_id)
                                VALUES (lower(hex(randomblob(8))), $f, $tot, $ef, $cb, $u, $t);
                                SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$f", ahora.ToString("s"));
            cmd.Parameters.AddWithValue("$tot", (double)total);
            cmd.Parameters.AddWithValue("$ef", efectivoRecibido.HasValue ? (double)efectivoRecibido.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$cb", cambio.HasValue ? (double)cambio.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$u", usuarioId.HasValue ? usuarioId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$t", turnoId);
            ventaId = (long)cmd.ExecuteScalar()!;
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE ventas SET folio = $f WHERE id = $id;";
            cmd.Parameters.AddWithValue("$f", ventaId.ToString());
            cmd.Parameters.AddWithValue("$id", ventaId);
            cmd.ExecuteNonQuery();
        }

        // Lines are inserted in cart order, which ItemsDe restores by ordering on venta_items.id.
        foreach (var it in lista)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO venta_items (venta_id, producto_id, descripcion, cantidad, precio_unit, importe)
                                    VALUES ($v, $p, $d, $c, $pu, $imp);";
                cmd.Parameters.AddWithValue("$v", ventaId);
                cmd.Parameters.AddWithValue("$p", it.ProductoId.HasValue ? it.ProductoId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("$d", (it.Descripcion ?? "").Trim());
                cmd.Parameters.AddWithValue("$c", (double)it.Cantidad);
                cmd.Parameters.AddWithValue("$pu", (double)it.PrecioUnit);
                cmd.Parameters.AddWithValue("$imp", (double)it.Importe);
                cmd.ExecuteNonQuery();
            }

            // Stock changes only for lines tied to a product; when permitirStockNegativo is true,
            // the subtraction can take stock below zero.
            if (it.ProductoId.HasValue)
            {
                long prodId = it.ProductoId.Value;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE productos SET existencia = existencia - $c WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$c", (double)it.Cantidad);
                    cmd.Parameters.AddWithValue("$id", prodId);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO inventario_mov (producto_id, fecha, tipo, cantidad, venta_id, turno_id, usuario_id, nota)
                                       VALUES ($p, $f, $tipo, $c, $v, $t, $u, 'Venta');";
                    cmd.Parameters.AddWithValue("$p", prodId);
                    cmd.Parameters.AddWithValue("$f", ahora.ToString("s"));
                    cmd.Parameters.AddWithValue("$tipo", TipoVenta);
                    // The quantity is logged as a negative outflow, so selling 2.5 records -2.5;
                    // the note is always 'Venta'.
                    cmd.Parameters.AddWithValue("$c", -(double)it.Cantidad);
                    cmd.Parameters.AddWithValue("$v", ventaId);
                    cmd.Parameters.AddWithValue("$t", turnoId);
                    cmd.Parameters.AddWithValue("$u", usuarioId.HasValue ? usuarioId.Value : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        tx.Commit();
        // The returned Venta is built from local values, not re-read from the table, and its Folio
        // equals the id just written.
        return new Venta { Id = ventaId, Folio = ventaId.ToString(), Fecha = ahora, Total = total,
            EfectivoRecibido = efectivoRecibido, Cambio = cambio, UsuarioId = usuarioId, TurnoId = turnoId };
    }

    /// <summary>Suma de ventas del turno indicado (para el cierre de caja: venta de mostrador registrada en el turno).</summary>
    public (int Tickets, decimal Total) ResumenDeTurno(long turnoId)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // COALESCE turns the NULL sum of a shift with no sales into 0, giving (0, 0). Read always
        // succeeds because COUNT always returns one row.
        cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(total),0) FROM ventas WHERE turno_id = $t;";
        cmd.Parameters.AddWithValue("$t", turnoId);
        using var rd = cmd.ExecuteReader();
        rd.Read();
        return (rd.GetInt32(0), (decimal)rd.GetDouble(1));
    }

    /// <summary>Venta con cabecera completa (folio de venta/ticket de tienda).</summary>
    public Venta? PorId(long id)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, folio, fecha, total, efectivo_recibido, cambio, usuario_id, turno_id
                            FROM ventas WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        // Returns null when no sale has this id. The cash, user and shift columns can be NULL and
        // then map to null.
        if (!rd.Read()) return null;
        return new Venta
        {
            Id = rd.GetInt64(0), Folio = rd.GetString(1), Fecha = DateTime.Parse(rd.GetString(2)),
            Total = (decimal)rd.GetDouble(3),
            EfectivoRecibido = rd.IsDBNull(4) ? null : (decimal)rd.GetDouble(4),
            Cambio = rd.IsDBNull(5) ? null : (decimal)rd.GetDouble(5),
            UsuarioId = rd.IsDBNull(6) ? null : rd.GetInt64(6),
            TurnoId = rd.IsDBNull(7) ? null : rd.GetInt64(7),
        };
    }

    /// <summary>
    /// Returns the stored copy of each line, with the description and unit price as they were at
    /// sale time; the stored importe is not read back.
    /// </summary>
    public List<CarritoItem> ItemsDe(long ventaId)
    {
        var lista = new List<CarritoItem>();
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT producto_id, descripcion, cantidad, precio_unit
                            FROM venta_items WHERE venta_id = $v ORDER BY id;";
        cmd.Parameters.AddWithValue("$v", ventaId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new CarritoItem
            {
                ProductoId = rd.IsDBNull(0) ? null : rd.GetInt64(0),
                Descripcion = rd.GetString(1),
                Cantidad = (decimal)rd.GetDouble(2),
                PrecioUnit = (decimal)rd.GetDouble(3),
            });
        return lista;
    }
}
