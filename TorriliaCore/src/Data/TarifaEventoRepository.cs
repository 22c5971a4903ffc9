/*
 * Stores special hourly rates that an administrator defines for a date-and-time window, in the
 * tarifas_evento table. Each method opens and disposes its own connection. Window bounds are saved
 * as sortable "s" text and parsed back by Mapear. New rates start active, SetActivo turns one off
 * without removing it, and Eliminar removes the row entirely.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;

namespace Torrilia.Core.Data;

/// <summary>
/// Tarifas especiales del administrador: un precio por hora válido dentro de un rango de fecha y hora.
/// </summary>
public class TarifaEventoRepository
{
    private readonly Database _db;
    public TarifaEventoRepository(Database db) => _db = db;

    public List<TarifaEvento> Listar()
    {
        var lista = new List<TarifaEvento>();
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        // Returns every rate, active or not. Sorting the text column works chronologically because
        // the "s" format orders the same way as the dates, so the latest window comes first.
        cmd.CommandText = "SELECT id, nombre, desde, hasta, precio_hora, activo FROM tarifas_evento ORDER BY desde DESC;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Mapear(rd));
        return lista;
    }

    /// <summary>
    /// No check is made that desde precedes hasta or that windows do not overlap with other rates.
    /// </summary>
    public long Crear(string nombre, DateTime desde, DateTime hasta, decimal precioHora)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO tarifas_evento (nombre, desde, hasta, precio_hora, activo)
                            VALUES ($n, $d, $h, $p, 1);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        // Stored to the second, in local time, with no offset.
        cmd.Parameters.AddWithValue("$d", desde.ToString("s"));
        cmd.Parameters.AddWithValue("$h", hasta.ToString("s"));
        cmd.Parameters.AddWithValue("$p", (double)precioHora);
        return (long)cmd.ExecuteScalar()!;
    }

    public void Actualizar(long id, string nombre, DateTime desde, DateTime hasta, decimal precioHora)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE tarifas_evento SET nombre=$n, desde=$d, hasta=$h, precio_hora=$p WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim());
        cmd.Parameters.AddWithValue("$d", desde.ToString("s"));
        cmd.Parameters.AddWithValue("$h", hasta.ToString("s"));
        cmd.Parameters.AddWithValue("$p", (double)precioHora);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetActivo(long id, bool activo)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE tarifas_evento SET activo = $a WHERE id = $id;";
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A hard delete, unlike SetActivo, which keeps the row.
    /// </summary>
    public void Eliminar(long id)
    {
        using var con = _db.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM tarifas_evento WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads columns by position and parses both bounds with DateTime.Parse.
    /// </summary>
    private static TarifaEvento Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Nombre = rd.GetString(1),
        Desde = DateTime.Parse(rd.GetString(2)),
        Hasta = DateTime.Parse(rd.GetString(3)),
        PrecioHora = (decimal)rd.GetDouble(4),
        Activo = rd.GetInt32(5) == 1,
    };
}
