/*
 * Reads and writes string key/value pairs in the config table, opening a new connection from the
 * Database for each call. The typed getters read the stored string through Get and fall back to
 * their default when it does not parse.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Torrilia.Core.Data;

/// <summary>Acceso a la tabla de configuración (datos de la empresa, tarifa, precio, acceso...).</summary>
public class ConfigStore
{
    private readonly Database _db;

    public ConfigStore(Database db) => _db = db;

    public string Get(string clave, string porDefecto = "")
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT valor FROM config WHERE clave = $k;";
        cmd.Parameters.AddWithValue("$k", clave);
        // ExecuteScalar gives null when no row matches and DBNull when valor is NULL. The as-cast
        // turns both into null, so porDefecto is returned.
        return cmd.ExecuteScalar() as string ?? porDefecto;
    }

    public decimal GetDecimal(string clave, decimal porDefecto = 0m)
    {
        // Get is called without a default, so a missing key fails to parse and porDefecto is
        // returned. Invariant culture keeps "12.5" meaning 12.5 on any machine locale.
        return decimal.TryParse(Get(clave), NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
            ? v : porDefecto;
    }

    public int GetInt(string clave, int porDefecto = 0)
    {
        return int.TryParse(Get(clave), out var v) ? v : porDefecto;
    }

    public void Set(string clave, string valor)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // An upsert: a new clave is inserted, and an existing one has its valor overwritten, so
        // repeated Set calls keep one row per key.
        cmd.CommandText = """
            INSERT INTO config (clave, valor) VALUES ($k, $v)
                            ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor;
            """;
        cmd.Parameters.AddWithValue("$k", clave);
        cmd.Parameters.AddWithValue("$v", valor);
        cmd.ExecuteNonQuery();
    }
}
