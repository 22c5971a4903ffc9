/*
 * Manages the point-of-sale product catalog in the productos table. Each public method opens and
 * disposes its own connection. All SELECTs share the Campos column list, which Mapear reads by
 * position. Barcodes pass through NormCodigo, so a blank code is stored as NULL rather than an
 * empty string. GenerarCodigoInterno proposes the next internal code for products without one, and
 * SetCodigo or Actualizar saves it. Eliminar refuses products that TieneVentas reports as sold;
 * otherwise it deletes the product's inventario_mov rows and the product in one transaction. Sold
 * products can only be hidden with SetActivo.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

/// <summary>Catálogo del punto de venta: productos con su código de barras y existencia.</summary>
public class ProductoRepository
{
    /// <summary>
    /// Database the repository shares with its caller; only its Abrir method is used here.
    /// </summary>
    private readonly Database _db;
    public ProductoRepository(Database db) => _db = db;

    /// <summary>
    /// The order of these columns fixes the indexes 0 to 8 that Mapear reads.
    /// </summary>
    private const string Campos = "id, codigo, nombre, precio, costo, existencia, stock_minimo, activo, creado_en";

    public List<Producto> Listar(bool soloActivos = false)
    {
        var lista = new List<Producto>();
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // Only the constant Campos and fixed text are placed into the SQL. The list is sorted by
        // name.
        cmd.CommandText = $"SELECT {Campos} FROM productos" + (soloActivos ? " WHERE activo = 1" : "") + " ORDER BY nombre;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Mapear(rd));
        return lista;
    }

    public Producto? PorId(long id)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {Campos} FROM productos WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    /// <summary>Busca por código de barras exacto (solo entre productos activos).</summary>
    public Producto? PorCodigo(string codigo)
    {
        // Only surrounding whitespace is removed. Unlike plate lookups, case and inner characters
        // must match exactly.
        string norm = (codigo ?? "").Trim();
        if (norm.Length == 0) return null;
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // Inactive products are skipped, so scanning a deactivated product's code returns null.
        cmd.CommandText = $"SELECT {Campos} FROM productos WHERE activo = 1 AND codigo = $c LIMIT 1;";
        cmd.Parameters.AddWithValue("$c", norm);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    /// <summary>
    /// Stock and minimum stock are decimals, so fractional quantities can be stored. New products
    /// start active and receive a local creation timestamp.
    /// </summary>
    public long Crear(string? codigo, string nombre, decimal precio, decimal costo, decimal existencia, decimal stockMinimo)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO productos (codigo, nombre, precio, costo, existencia, stock_minimo, activo, creado_en)
                            VALUES ($c, $n, $p, $co, $e, $sm, 1, $now);
                            SELECT last_insert_rowid();";
        // A blank or null code becomes NULL.
        cmd.Parameters.AddWithValue("$c", NormCodigo(codigo));
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$p", (double)precio);
        cmd.Parameters.AddWithValue("$co", (double)costo);
        cmd.Parameters.AddWithValue("$e", (double)existencia);
        cmd.Parameters.AddWithValue("$sm", (double)stockMinimo);
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("s"));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Overwrites existencia directly without writing any inventario_mov row. Leaves activo and
    /// creado_en unchanged, and an unknown id updates nothing.
    /// </summary>
    public void Actualizar(long id, string? codigo, string nombre, decimal precio, decimal costo, decimal existencia, decimal stockMinimo)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE productos SET codigo=$c, nombre=$n, precio=$p, costo=$co,
                            existencia=$e, stock_minimo=$sm WHERE id=$id;";
        cmd.Parameters.AddWithValue("$c", NormCodigo(codigo));
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$p", (double)precio);
        cmd.Parameters.AddWithValue("$co", (double)costo);
        cmd.Parameters.AddWithValue("$e", (double)existencia);
        cmd.Parameters.AddWithValue("$sm", (double)stockMinimo);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetActivo(long id, bool activo)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE productos SET activo = $a WHERE id = $id;";
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes only the barcode, for example to store a code returned by GenerarCodigoInterno. A
    /// blank value clears it to NULL.
    /// </summary>
    public void SetCodigo(long id, string? codigo)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE productos SET codigo = $c WHERE id = $id;";
        cmd.Parameters.AddWithValue("$c", NormCodigo(codigo));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Genera un código de barras interno (TND00001, TND00002, …) para productos
    /// que todavía no tienen el suyo: la secuencia más alta existente más uno.
    /// </summary>
    public string GenerarCodigoInterno()
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // SQLite LIKE ignores ASCII case by default, so lower-case "tnd" codes are read as well.
        // NULL codes never match.
        cmd.CommandText = "SELECT codigo FROM productos WHERE codigo LIKE 'TND%';";
        int max = 0;
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
            {
                string c = rd.GetString(0);
                // A suffix that is not a number, such as "TNDX1", or a bare "TND" is skipped. For
                // existing codes TND00007 and TND00012, max ends at 12.
                if (c.Length > 3 && int.TryParse(c[3..], out int n) && n > max) max = n;
            }
        // Continuing that example gives "TND00013". D5 pads to five digits, and values above 99999
        // simply grow longer. Nothing is reserved, so two calls before saving return the same
        // code.
        return $"TND{(max + 1):D5}";
    }

    /// <summary>¿El producto tiene ventas históricas? (entonces no se puede borrar, solo desactivar)</summary>
    public bool TieneVentas(long id)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // EXISTS yields 0 or 1, so the result compares cleanly with 1.
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM venta_items WHERE producto_id = $id);";
        cmd.Parameters.AddWithValue("$id", id);
        return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Borra el producto junto con sus movimientos de inventario. Falla si tiene ventas.</summary>
    public void Eliminar(long id)
    {
        // The sales check runs on a separate connection before the delete transaction opens.
        if (TieneVentas(id))
            throw new InvalidOperationException("El producto ya tiene ventas registradas; no se puede borrar (solo desactivar).");
        using var con = _db.Abrir();
        using var tx = con.BeginTransaction();
        using (var c = con.CreateCommand())
        {
            c.Transaction = tx;
            // Inventory movements are deleted before the product, inside the same transaction, so
            // either both deletes commit or neither does.
            c.CommandText = "DELETE FROM inventario_mov WHERE producto_id = $id;";
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
        }
        using (var c = con.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "DELETE FROM productos WHERE id = $id;";
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Los códigos únicos no admiten cadena vacía: guardamos NULL.</summary>
    private static object NormCodigo(string? codigo)
    {
        // "  " becomes DBNull.Value and " 750 " becomes "750". This keeps blank codes from
        // colliding under a unique constraint.
        string c = (codigo ?? "").Trim();
        return c.Length == 0 ? DBNull.Value : c;
    }

    /// <summary>
    /// Reads columns by position in the Campos order. A NULL code maps to null, and only activo = 1
    /// counts as active.
    /// </summary>
    private static Producto Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Codigo = rd.IsDBNull(1) ? null : rd.GetString(1),
        Nombre = rd.GetString(2),
        Precio = (decimal)rd.GetDouble(3),
        Costo = (decimal)rd.GetDouble(4),
        Existencia = (decimal)rd.GetDouble(5),
        StockMinimo = (decimal)rd.GetDouble(6),
        Activo = rd.GetInt32(7) == 1,
        CreadoEn = DateTime.Parse(rd.GetString(8)),
    };
}
