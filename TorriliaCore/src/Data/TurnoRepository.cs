/*
 * Tracks cash shifts per user in the turnos table. An open shift is a row whose cierre is NULL.
 * Abrir inserts a row with the opening cash and then reads it back through AbiertoDe. Cerrar
 * stamps the close time and counted cash, but only on a shift that is still open. Each method uses
 * its own connection.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

/// <summary>
/// Turnos de operación por usuario: se abren con un fondo inicial y al cerrar se fija el efectivo contado.
/// </summary>
public class TurnoRepository
{
    private readonly Database _db;
    public TurnoRepository(Database db) => _db = db;

    /// <summary>El turno abierto del usuario dado (null si no tiene ninguno).</summary>
    public Turno? AbiertoDe(long usuarioId)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // If a user has several open shifts, the one opened most recently is returned.
        cmd.CommandText = @"SELECT id, usuario_id, apertura, cierre, fondo_inicial, efectivo_contado
                            FROM turnos WHERE usuario_id = $u AND cierre IS NULL
                            ORDER BY apertura DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$u", usuarioId);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    public Turno Abrir(long usuarioId, decimal fondoInicial)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO turnos (usuario_id, apertura, fondo_inicial)
                            VALUES ($u, $a, $f);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$u", usuarioId);
        cmd.Parameters.AddWithValue("$a", DateTime.Now.ToString("s"));
        cmd.Parameters.AddWithValue("$f", (double)fondoInicial);
        // The new id is not used. The shift is re-read by user, so the newest open shift is
        // returned, and no check prevents opening a second one.
        cmd.ExecuteScalar();
        return AbiertoDe(usuarioId)!;
    }

    public void Cerrar(long turnoId, decimal efectivoContado)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // The cierre IS NULL condition makes a repeated close, or a close on an unknown id, change
        // nothing.
        cmd.CommandText = "UPDATE turnos SET cierre = $c, efectivo_contado = $e WHERE id = $id AND cierre IS NULL;";
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("s"));
        cmd.Parameters.AddWithValue("$e", (double)efectivoContado);
        cmd.Parameters.AddWithValue("$id", turnoId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Cierre and EfectivoContado stay null while the shift is open.
    /// </summary>
    private static Turno Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        UsuarioId = rd.GetInt64(1),
        Apertura = DateTime.Parse(rd.GetString(2)),
        Cierre = rd.IsDBNull(3) ? null : DateTime.Parse(rd.GetString(3)),
        FondoInicial = (decimal)rd.GetDouble(4),
        EfectivoContado = rd.IsDBNull(5) ? null : (decimal)rd.GetDouble(5),
    };
}
