/*
 * Records vehicle tickets in the SQLite movimientos table and reads them back. A ticket is open
 * while salida is NULL. CrearEntrada opens one; RegistrarCobro, CerrarConMotivo and
 * RegistrarCobroConvenio close it, and RegistrarExtravio inserts one already closed. Both inserts
 * first write a random hex folio and then overwrite it with the new row id as text. Reads by folio
 * and the open-ticket list turn rows into objects through Mapear, which expects the columns in the
 * order the SELECT lists give them. Dates are stored as text from ToString("s") and amounts as
 * doubles, and both are converted back on read.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

public class MovimientoRepository
{
    /// <summary>
    /// Each method gets its own connection from _db.Abrir() and disposes it on return, so no
    /// connection is held between calls.
    /// </summary>
    private readonly Database _db;

    public MovimientoRepository(Database db) => _db = db;

    /// <summary>
    /// Registra la entrada de un vehículo. El folio se deriva del id (DATETIMEINT)
    /// — evita una segunda consulta para obtenerlo. La fecha se fija en C# (no en el
    /// insert) para que el ticket use exactamente la misma fecha que se guarda.
    /// </summary>
    public Movimiento CrearEntrada(long turnoEntradaId, DateTime? entrada = null, DatosVehiculo? vehiculo = null)
    {
        var fechaEntrada = entrada ?? DateTime.Now;
        vehiculo ??= new DatosVehiculo();
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO movimientos (folio, entrada, turno_entrada_id, placa, marca, modelo, color)
                                VALUES (lower(hex(randomblob(8))), $e, $t, $placa, $marca, $modelo, $color);
                                SELECT last_insert_rowid();";
        // The "s" format writes yyyy-MM-ddTHH:mm:ss with no fraction or offset. Text order
        // therefore matches time order, which the ORDER BY entrada in EnPiso relies on.
        cmd.Parameters.AddWithValue("$e", fechaEntrada.ToString("s"));
        cmd.Parameters.AddWithValue("$t", turnoEntradaId);
        cmd.Parameters.AddWithValue("$placa", Norm(vehiculo.Placa));
        cmd.Parameters.AddWithValue("$marca", Norm(vehiculo.Marca));
        cmd.Parameters.AddWithValue("$modelo", Norm(vehiculo.Modelo));
        cmd.Parameters.AddWithValue("$color", Norm(vehiculo.Color));
        // last_insert_rowid() is tracked per connection, so on this freshly opened connection it
        // returns the id of the row just inserted.
        var id = (long)cmd.ExecuteScalar()!;
        var folio = id.ToString();
        using var upd = con.CreateCommand();
        upd.CommandText = "UPDATE movimientos SET folio = $f WHERE id = $id;";
        upd.Parameters.AddWithValue("$f", folio);
        upd.Parameters.AddWithValue("$id", id);
        // The update and the insert are two separate statements, so the folio equals the id only
        // after this one runs.
        upd.ExecuteNonQuery();
        // The vehicle fields are returned as the caller passed them. Norm trims them and turns
        // blank ones into NULL only in the stored row.
        return new Movimiento
        {
            Id = id, Folio = folio, Entrada = fechaEntrada,
            TurnoEntradaId = turnoEntradaId,
            Placa = vehiculo.Placa, Marca = vehiculo.Marca, Modelo = vehiculo.Modelo, Color = vehiculo.Color
        };
    }

    /// <summary>
    /// Turns blank or whitespace-only text into SQL NULL and trims the rest. For example, "  ABC12
    /// " is stored as "ABC12", and "   " is stored as NULL.
    /// </summary>
    private static object Norm(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();

    /// <summary>Cobro extraviado: se registra directo sin tocar concentrado.</summary>
    public Movimiento RegistrarExtravio(long turnoCobroId, decimal monto)
    {
        // One timestamp serves as both entrada and salida, so the row is inserted already closed
        // and never appears in EnPiso.
        var ahora = DateTime.Now;
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO movimientos (folio, entrada, salida, monto, turno_cobro_id, extraviado)
                                VALUES (lower(hex(randomblob(8))), $e, $e, $m, $t, 1);
                                SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$e", ahora.ToString("s"));
        // The decimal amount is bound as a double. Mapear casts it back to decimal, so the value
        // read back goes through a double.
        cmd.Parameters.AddWithValue("$m", (double)monto);
        cmd.Parameters.AddWithValue("$t", turnoCobroId);
        var id = (long)cmd.ExecuteScalar()!;
        using var upd = con.CreateCommand();
        upd.CommandText = "UPDATE movimientos SET folio = $f WHERE id = $id;";
        upd.Parameters.AddWithValue("$f", id.ToString());
        upd.Parameters.AddWithValue("$id", id);
        upd.ExecuteNonQuery();
        return new Movimiento { Id = id, Folio = id.ToString(), Entrada = ahora, Salida = ahora, Monto = monto, Extraviado = true, TurnoCobroId = turnoCobroId };
    }

    /// <summary>
    /// Busca un movimiento por folio exacto y, si no lo encuentra y el folio es
    /// numérico, reintenta sin los ceros a la izquierda (el ticket imprime "00000042"
    /// pero en SQLite se guardó "42"; localmente puede estar al revés).
    /// </summary>
    public Movimiento? PorFolio(string folio)
    {
        // A null folio becomes an empty string, which matches no row unless a row has an empty
        // folio.
        folio = (folio ?? "").Trim();
        var m = PorFolioExacto(folio);
        // The retry runs only for an all-digit folio of two or more characters. For example,
        // "00000042" finds nothing and is then looked up as "42".
        if (m is null && folio.Length > 1 && folio.All(char.IsDigit))
        {
            var sinCeros = folio.TrimStart('0');
            // A folio made only of zeros, such as "000", trims to "" and is searched as "0".
            if (sinCeros.Length == 0) sinCeros = "0";
            // A folio with no leading zeros, such as "42", is unchanged, so the second query is
            // skipped.
            if (sinCeros != folio) m = PorFolioExacto(sinCeros);
        }
        return m;
    }

    private Movimiento? PorFolioExacto(string folio)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT id, folio, entrada, salida, monto, turno_entrada_id, turno_cobro_id,
                                   reimpresiones, extraviado, pension_id, placa, marca, modelo, color,
                                   convenio_id, monto_convenio, motivo_cierre, cerrado_por
                            FROM movimientos WHERE folio = $f;";
        cmd.Parameters.AddWithValue("$f", folio);
        using var rd = cmd.ExecuteReader();
        // Only the first row the reader returns is mapped. Any other rows with the same folio are
        // ignored.
        return rd.Read() ? Mapear(rd) : null;
    }

    /// <summary>
    /// Lists the open tickets, oldest entry first.
    /// </summary>
    public List<Movimiento> EnPiso()
    {
        var lista = new List<Movimiento>();
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT id, folio, entrada, salida, monto, turno_entrada_id, turno_cobro_id,
                                   reimpresiones, extraviado, pension_id, placa, marca, modelo, color,
                                   convenio_id, monto_convenio, motivo_cierre, cerrado_por
                            FROM movimientos WHERE salida IS NULL ORDER BY entrada;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Mapear(rd));
        return lista;
    }

    /// <summary>
    /// Uses the same filter as EnPiso without loading the rows. COUNT(*) comes back as a long, so
    /// Convert.ToInt32 narrows it.
    /// </summary>
    public int ContarEnPiso()
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM movimientos WHERE salida IS NULL;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Actualiza el movimiento con el cobro. Devuelve false si el ticket ya
    /// estaba cerrado (protección contra cobrar dos veces el mismo folio).
    /// </summary>
    public bool RegistrarCobro(long movimientoId, decimal monto, long turnoCobroId, bool extraviado = false)
    {
        // The check and the write happen in one UPDATE, so a ticket that is already closed changes
        // nothing. An unknown id also affects 0 rows and returns false.
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE movimientos
                            SET salida = $s, monto = $m, turno_cobro_id = $t, extraviado = $x
                            WHERE id = $id AND salida IS NULL;";
        cmd.Parameters.AddWithValue("$s", DateTime.Now.ToString("s"));
        cmd.Parameters.AddWithValue("$m", (double)monto);
        cmd.Parameters.AddWithValue("$t", turnoCobroId);
        // Stored as the integer 0 or 1, which Mapear reads back by comparing with 1.
        cmd.Parameters.AddWithValue("$x", extraviado ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", movimientoId);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>Cierra el ticket sin cobro: monto 0 + motivo. El cierrallaves
    /// externo consume Motivo_Cierre/Cerrado_por, así que el porqué debe quedar guardado.</summary>
    public bool CerrarConMotivo(long movimientoId, string motivo, long cerradoPor, long turnoCobroId)
    {
        // The amount is set to 0 rather than NULL, so Mapear returns Monto 0 for these tickets.
        // The same salida IS NULL guard as RegistrarCobro applies.
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE movimientos
                            SET salida = $s, monto = 0, motivo_cierre = $motivo, cerrado_por = $por, turno_cobro_id = $t
                            WHERE id = $id AND salida IS NULL;";
        cmd.Parameters.AddWithValue("$s", DateTime.Now.ToString("s"));
        cmd.Parameters.AddWithValue("$motivo", motivo);
        cmd.Parameters.AddWithValue("$por", cerradoPor);
        cmd.Parameters.AddWithValue("$t", turnoCobroId);
        cmd.Parameters.AddWithValue("$id", movimientoId);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Splits the charge into two parts: monto holds what the customer pays and monto_convenio
    /// holds the part tied to convenioId. extraviado is left unchanged, and the same single-close
    /// guard applies.
    /// </summary>
    public bool RegistrarCobroConvenio(long movimientoId, decimal montoCliente, decimal montoConvenio, long convenioId, long turnoCobroId)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE movimientos
                            SET salida = $s, monto = $m, monto_convenio = $mc, convenio_id = $c, turno_cobro_id = $t
                            WHERE id = $id AND salida IS NULL;";
        cmd.Parameters.AddWithValue("$s", DateTime.Now.ToString("s"));
        cmd.Parameters.AddWithValue("$m", (double)montoCliente);
        cmd.Parameters.AddWithValue("$mc", (double)montoConvenio);
        cmd.Parameters.AddWithValue("$c", convenioId);
        cmd.Parameters.AddWithValue("$t", turnoCobroId);
        cmd.Parameters.AddWithValue("$id", movimientoId);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>Devuelve el número de reimpresión ya registrado (1 = la primera).</summary>
    public int ContarReimpresion(long movimientoId)
    {
        // Every call increments the counter, so calling this registers a reprint. On a ticket with
        // 0 reprints it returns 1. For an unknown id the UPDATE changes nothing and the SELECT
        // returns no row, so ExecuteScalar gives null and Convert.ToInt32 turns it into 0.
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE movimientos SET reimpresiones = reimpresiones + 1 WHERE id = $id;
                            SELECT reimpresiones FROM movimientos WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", movimientoId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The indexes follow the column order of the SELECTs in PorFolioExacto and EnPiso, so a column
    /// added or moved there must be matched here. Any extraviado value other than 1 reads as false.
    /// Reimpresiones and Extraviado are read without a NULL check.
    /// </summary>
    private static Movimiento Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Folio = rd.GetString(1),
        Entrada = DateTime.Parse(rd.GetString(2)),
        Salida = rd.IsDBNull(3) ? null : DateTime.Parse(rd.GetString(3)),
        Monto = rd.IsDBNull(4) ? null : (decimal)rd.GetDouble(4),
        // Algunos registros viejos traen turno_entrada_id vacío; en ese caso se usa 0.
        TurnoEntradaId = rd.IsDBNull(5) ? 0 : rd.GetInt64(5),
        TurnoCobroId = rd.IsDBNull(6) ? null : rd.GetInt64(6),
        Reimpresiones = rd.GetInt32(7),
        Extraviado = rd.GetInt32(8) == 1,
        PensionId = rd.IsDBNull(9) ? null : rd.GetInt64(9),
        Placa = rd.IsDBNull(10) ? null : rd.GetString(10),
        Marca = rd.IsDBNull(11) ? null : rd.GetString(11),
        Modelo = rd.IsDBNull(12) ? null : rd.GetString(12),
        Color = rd.IsDBNull(13) ? null : rd.GetString(13),
        ConvenioId = rd.IsDBNull(14) ? null : rd.GetInt64(14),
        MontoConvenio = rd.IsDBNull(15) ? null : (decimal)rd.GetDouble(15),
        MotivoCierre = rd.IsDBNull(16) ? null : rd.GetString(16),
        CerradoPor = rd.IsDBNull(17) ? null : rd.GetInt64(17)
    };
}
