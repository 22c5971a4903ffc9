using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

/// <summary>
/// Acceso a datos de convenios (post-pago) y sus liquidaciones. El cliente del convenio se va
/// después; la caja le cubre cobertura_horas y StartTorrilia acumula lo que le debe ("movimientos.
/// convenio_id / monto_convenio" + SaldoPendiente), que el admin liquida después con Liquidar().
/// Gemelo invertido de PensionRepository (que el cliente paga por adelantado).
/// </summary>
public class ConvenioRepository
{
    private readonly Database _db;

    public ConvenioRepository(Database db) => _db = db;

    private const string Campos = "id, nombre, tipo, valor, telefono, activo";

    public List<Convenio> Listar(bool soloActivos = false)
    {
        var res = new List<Convenio>();
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Only the fixed WHERE text is appended and no user value enters the SQL. The result is
        // ordered by name for display.
        cmd.CommandText = $"SELECT {Campos} FROM convenios"
            + (soloActivos ? " WHERE activo = 1" : "") + " ORDER BY nombre;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) res.Add(Mapear(rd));
        return res;
    }

    public Convenio? PorId(long id)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Campos} FROM convenios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    public long Crear(string nombre, TipoConvenio tipo, decimal valor, string? telefono)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO convenios (nombre, tipo, valor, telefono, activo)
                            VALUES ($n, $tipo, $v, $t, 1);
                            SELECT last_insert_rowid();";
        // Names and phone numbers are stored trimmed. An empty or whitespace phone becomes an
        // empty string, not NULL; only a null phone is stored as NULL.
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$tipo", (int)tipo);
        // valor is stored as REAL, so the decimal goes through double on the way in and out.
        cmd.Parameters.AddWithValue("$v", (double)valor);
        cmd.Parameters.AddWithValue("$t", (object?)telefono?.Trim() ?? DBNull.Value);
        // The insert and last_insert_rowid run on the same connection, so the id returned is the
        // row just created.
        return (long)cmd.ExecuteScalar()!;
    }

    public void Actualizar(long id, string nombre, TipoConvenio tipo, decimal valor, string? telefono)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // A missing id updates zero rows and raises no error. The activo flag is left untouched;
        // SetActivo changes it.
        cmd.CommandText = "UPDATE convenios SET nombre=$n, tipo=$tipo, valor=$v, telefono=$t WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$tipo", (int)tipo);
        cmd.Parameters.AddWithValue("$v", (double)valor);
        cmd.Parameters.AddWithValue("$t", (object?)telefono?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetActivo(long id, bool activo)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Agreements are switched off rather than deleted, because movimientos and pagos_convenio
        // reference them by id.
        cmd.CommandText = "UPDATE convenios SET activo = $a WHERE id = $id;";
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Boletos del convenio aún no liquidados: cuántos son y el total que le deben a la caja
    /// (suma de monto_convenio). Es lo que aparece como "Por cobrar" y lo que cobra Liquidar().
    /// </summary>
    public (int Boletos, decimal Monto, DateTime? Desde, DateTime? Hasta) SaldoPendiente(long convenioId)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // This uses the same filter as Liquidar and BoletosPendientes, so the amount shown equals
        // what Liquidar would charge. COALESCE turns the SUM of zero rows into 0 instead of NULL.
        // With no pending tickets it returns (0, 0, null, null).
        cmd.CommandText = @"SELECT COUNT(*), COALESCE(SUM(monto_convenio),0), MIN(salida), MAX(salida)
                            FROM movimientos
                            WHERE convenio_id = $c AND convenio_pago_id IS NULL AND salida IS NOT NULL;";
        cmd.Parameters.AddWithValue("$c", convenioId);
        using var rd = cmd.ExecuteReader();
        rd.Read();
        int b = rd.GetInt32(0);
        // REAL columns come back as double and are converted to decimal here. Sums of many cents
        // can carry binary rounding.
        decimal m = (decimal)rd.GetDouble(1);
        DateTime? d1 = rd.IsDBNull(2) ? null : DateTime.Parse(rd.GetString(2));
        DateTime? d2 = rd.IsDBNull(3) ? null : DateTime.Parse(rd.GetString(3));
        return (b, m, d1, d2);
    }

    /// <summary>
    /// Lista de los boletos (cortesía incluidos: son deuda real, la custodia ya ocurrió) del
    /// convenio aún sin liquidar, del más antiguo al más reciente: (folio, salida, monto_convenio).
    /// Es el drilldown que da el admin en el módulo de convenios (SaldoPendiente no los detalla).
    /// </summary>
    public List<(string Folio, DateTime Salida, decimal MontoConvenio)> BoletosPendientes(long convenioId)
    {
        var res = new List<(string, DateTime, decimal)>();
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Ordering by salida works because it is stored as ISO text, so text order is
        // chronological.
        cmd.CommandText = @"SELECT folio, salida, monto_convenio FROM movimientos
                            WHERE convenio_id = $c AND convenio_pago_id IS NULL AND salida IS NOT NULL
                            ORDER BY salida;";
        cmd.Parameters.AddWithValue("$c", convenioId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            res.Add((rd.GetString(0), DateTime.Parse(rd.GetString(1)), (decimal)rd.GetDouble(2)));
        return res;
    }

    /// <summary>
    /// Liquida TODOS los boletos pendientes del convenio en UNA transacción: crea el
    /// pagos_convenio (con desde/hasta/boletos) y marca los movimientos con su convenio_pago_id.
    /// Queda ligado al turno de caja (el admin es quien liquida).
    /// </summary>
    public PagoConvenio? Liquidar(long convenioId, long? turnoId)
    {
        using var conn = _db.Abrir();
        using var tx = conn.BeginTransaction();

        int boletos; decimal monto; string? desde; string? hasta;
        using (var s = conn.CreateCommand())
        {
            // Only tickets that have exited (salida set) and are not yet tied to a pago count. For
            // example, three tickets with monto_convenio 40, 40 and 20 give boletos 3 and monto
            // 100.
            s.CommandText = @"SELECT COUNT(*), COALESCE(SUM(monto_convenio),0), MIN(salida), MAX(salida)
                              FROM movimientos
                              WHERE convenio_id = $c AND convenio_pago_id IS NULL AND salida IS NOT NULL;";
            s.Parameters.AddWithValue("$c", convenioId);
            using var rd = s.ExecuteReader();
            rd.Read();
            boletos = rd.GetInt32(0);
            monto = (decimal)rd.GetDouble(1);
            desde = rd.IsDBNull(2) ? null : rd.GetString(2);
            hasta = rd.IsDBNull(3) ? null : rd.GetString(3);
        }
        // The count is read inside the same transaction as the insert and the update, so the
        // pago's monto and boletos describe exactly the rows the update then marks; returning here
        // disposes the transaction uncommitted and writes nothing.
        if (boletos == 0) { return null; }   // nada pendiente (no crear un pago vacío)

        // The timestamp is taken once, so the stored row and the returned object carry the same
        // Fecha. The "s" format stores it as sortable ISO text, like salida.
        var fecha = DateTime.Now;
        long pagoId;
        using (var ins = conn.CreateCommand())
        {
            ins.CommandText = @"INSERT INTO pagos_convenio (convenio_id, fecha, monto, desde, hasta, boletos, turno_id)
                                VALUES ($c, $f, $m, $d, $h, $b, $t);
                                SELECT last_insert_rowid();";
            ins.Parameters.AddWithValue("$c", convenioId);
            ins.Parameters.AddWithValue("$f", fecha.ToString("s"));
            ins.Parameters.AddWithValue("$m", (double)monto);
            ins.Parameters.AddWithValue("$d", (object?)desde ?? DBNull.Value);
            ins.Parameters.AddWithValue("$h", (object?)hasta ?? DBNull.Value);
            ins.Parameters.AddWithValue("$b", boletos);
            ins.Parameters.AddWithValue("$t", (object?)turnoId ?? DBNull.Value);
            pagoId = (long)ins.ExecuteScalar()!;
        }

        using (var upd = conn.CreateCommand())
        {
            // This filter must stay identical to the one in the select above. If it differed, the
            // pago's totals would not match the tickets it claims, or some tickets would be left
            // unmarked and charged again later.
            upd.CommandText = @"UPDATE movimientos SET convenio_pago_id = $p
                                WHERE convenio_id = $c AND convenio_pago_id IS NULL AND salida IS NOT NULL;";
            upd.Parameters.AddWithValue("$p", pagoId);
            upd.Parameters.AddWithValue("$c", convenioId);
            upd.ExecuteNonQuery();
        }
        // Nothing is visible to other connections until this commit. If any step above throws, the
        // pago row and the marks are discarded together.
        tx.Commit();
        // The returned object is built from the values already read, so no second query is needed.
        // Desde and Hasta are null only when salida was null, which the filter excludes.
        return new PagoConvenio
        {
            Id = pagoId, ConvenioId = convenioId, Fecha = fecha, Monto = monto,
            Desde = desde is null ? null : DateTime.Parse(desde),
            Hasta = hasta is null ? null : DateTime.Parse(hasta),
            Boletos = boletos, TurnoId = turnoId
        };
    }

    /// <summary>
    /// The column order here must match Campos. A NULL valor reads as 1, which covers rows not yet
    /// filled by the migration that copies cobertura_horas into valor.
    /// </summary>
    private static Convenio Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Nombre = rd.GetString(1),
        Tipo = (TipoConvenio)rd.GetInt32(2),
        Valor = rd.IsDBNull(3) ? 1 : (decimal)rd.GetDouble(3),
        Telefono = rd.IsDBNull(4) ? null : rd.GetString(4),
        Activo = rd.GetInt32(5) == 1
    };
}
