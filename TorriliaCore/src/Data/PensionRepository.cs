/*
 * Stores and reads monthly parking subscriptions in the pensiones table. Each public method opens
 * its own connection through _db.Abrir() and disposes it when the method ends. Rows become Pension
 * objects through Mapear, which reads columns by position, so every SELECT lists the same columns
 * in the same order. Plates are saved trimmed and upper-cased, and BuscarPorPlaca compares them
 * with spaces and hyphens removed on both sides. RegistrarPago first reads the pension, then
 * computes the new expiry date, then updates the date and inserts a pagos_pension row in one
 * transaction.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

/// <summary>
/// Pensiones: mensualidades de vehículos con estacionamiento reservado.
/// El pago extiende la vigencia.
/// </summary>
public class PensionRepository
{
    /// <summary>
    /// Database the repository shares with its caller; only its Abrir method is used here.
    /// </summary>
    private readonly Database _db;
    public PensionRepository(Database db) => _db = db;

    /// <summary>
    /// When soloActivos is true, only rows with activo = 1 are returned; either way the list is
    /// sorted by name.
    /// </summary>
    public List<Pension> Listar(bool soloActivos = false)
    {
        var lista = new List<Pension>();
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // Only fixed text is joined into the SQL. The column order must match the indexes Mapear
        // reads.
        cmd.CommandText = "SELECT id, nombre, placa, telefono, tarifa_mensual, vigente_hasta, activo FROM pensiones"
                          + (soloActivos ? " WHERE activo = 1" : "") + " ORDER BY nombre;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Mapear(rd));
        return lista;
    }

    public Pension? PorId(long id)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, nombre, placa, telefono, tarifa_mensual, vigente_hasta, activo FROM pensiones WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        // Returns null when no row has that id.
        return rd.Read() ? Mapear(rd) : null;
    }

    /// <summary>Busca una pensión activa por placa (ignora espacios, guiones y mayúsculas/minúsculas).</summary>
    public Pension? BuscarPorPlaca(string placa)
    {
        string norm = (placa ?? "").Replace(" ", "").Replace("-", "").Trim();
        // A blank or null plate returns null without querying the database.
        if (norm.Length == 0) return null;
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // The stored plate goes through the same steps in SQL (UPPER, then remove spaces and
        // hyphens), so a row saved as "ABC 123" matches input "abc-123". With no ORDER BY, if two
        // active rows share a normalized plate, it is not defined which one LIMIT 1 returns.
        cmd.CommandText = @"SELECT id, nombre, placa, telefono, tarifa_mensual, vigente_hasta, activo
                            FROM pensiones
                            WHERE activo = 1 AND REPLACE(REPLACE(UPPER(placa),' ',''),'-','') = $p
                            LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", norm.ToUpperInvariant());
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    public long Crear(string nombre, string placa, string? telefono, decimal tarifaMensual, DateTime vigenteHasta)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // Both statements run in one command. ExecuteScalar returns the value of the trailing
        // SELECT, which is the new row id, so the cast to long holds. New pensions always start
        // active.
        cmd.CommandText = @"INSERT INTO pensiones (nombre, placa, telefono, tarifa_mensual, vigente_hasta, activo)
                            VALUES ($n, $p, $t, $tm, $v, 1);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$p", placa.Trim().ToUpperInvariant());
        // A null phone is stored as SQL NULL, and Mapear maps it back to null. An all-space phone
        // is stored as an empty string.
        cmd.Parameters.AddWithValue("$t", (object?)telefono?.Trim() ?? DBNull.Value);
        // Money is stored as a double, and Mapear converts it back to decimal.
        cmd.Parameters.AddWithValue("$tm", (double)tarifaMensual);
        // Only the date part is kept, so any time of day in vigenteHasta is lost.
        cmd.Parameters.AddWithValue("$v", vigenteHasta.ToString("yyyy-MM-dd"));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Applies the same trimming and upper-casing as Crear and leaves activo unchanged. An unknown
    /// id updates nothing and raises no error.
    /// </summary>
    public void Actualizar(long id, string nombre, string placa, string? telefono, decimal tarifaMensual, DateTime vigenteHasta)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE pensiones SET nombre=$n, placa=$p, telefono=$t, tarifa_mensual=$tm, vigente_hasta=$v
                            WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$p", placa.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$t", (object?)telefono?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tm", (double)tarifaMensual);
        cmd.Parameters.AddWithValue("$v", vigenteHasta.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deactivation hides the pension from BuscarPorPlaca and from Listar(true) but keeps the row
    /// and its payments.
    /// </summary>
    public void SetActivo(long id, bool activo)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE pensiones SET activo = $a WHERE id = $id;";
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Registra un pago de mensualidades adelantadas. Suma <paramref name="meses"/> a partir de la
    /// vigencia actual (o desde hoy si ya venció) y devuelve la nueva fecha de vigencia.
    /// </summary>
    public DateTime RegistrarPago(long pensionId, decimal monto, long? turnoId, int meses = 1)
    {
        // The pension is read on its own connection before the transaction starts. A missing id
        // throws before anything is written.
        var p = PorId(pensionId) ?? throw new InvalidOperationException("La pensión no existe.");
        // A pension that is still valid, including one that expires today, is extended from its
        // current expiry date. One that expired days ago is extended from today, so the lapsed
        // days are not counted.
        DateTime baseFecha = p.VigenteHasta.Date >= DateTime.Today ? p.VigenteHasta.Date : DateTime.Today;
        // AddMonths clamps to the last day of the month, so a base date of the 31st plus one month
        // lands on the 30th when the next month has 30 days. meses is not validated, so 0 keeps
        // the date and still records a payment.
        DateTime nueva = baseFecha.AddMonths(meses);

        using var con = _db.Abrir();
        // The date update and the payment row commit together. If either command throws, disposing
        // the uncommitted transaction rolls both back.
        using var tx = con.BeginTransaction();

        using (var u = con.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires each command on a connection with an open transaction
            // to name that transaction explicitly.
            u.Transaction = tx;
            u.CommandText = "UPDATE pensiones SET vigente_hasta = $v WHERE id = $id;";
            u.Parameters.AddWithValue("$v", nueva.ToString("yyyy-MM-dd"));
            u.Parameters.AddWithValue("$id", pensionId);
            u.ExecuteNonQuery();
        }

        using (var c = con.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = @"INSERT INTO pagos_pension (pension_id, fecha, monto, nueva_vigencia, turno_id)
                              VALUES ($p, $f, $m, $nv, $t);";
            c.Parameters.AddWithValue("$p", pensionId);
            // The payment timestamp is local time in sortable "s" format, with no offset.
            c.Parameters.AddWithValue("$f", DateTime.Now.ToString("s"));
            c.Parameters.AddWithValue("$m", (double)monto);
            c.Parameters.AddWithValue("$nv", nueva.ToString("yyyy-MM-dd"));
            // A payment made outside a shift stores NULL in turno_id.
            c.Parameters.AddWithValue("$t", (object?)turnoId ?? DBNull.Value);
            c.ExecuteNonQuery();
        }

        tx.Commit();
        return nueva;
    }

    /// <summary>
    /// Reads columns by position in the SELECT order. vigente_hasta is parsed with DateTime.Parse,
    /// and only the exact value 1 counts as active.
    /// </summary>
    private static Pension Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Nombre = rd.GetString(1),
        Placa = rd.GetString(2),
        Telefono = rd.IsDBNull(3) ? null : rd.GetString(3),
        TarifaMensual = (decimal)rd.GetDouble(4),
        VigenteHasta = DateTime.Parse(rd.GetString(5)),
        Activo = rd.GetInt32(6) == 1,
    };
}
