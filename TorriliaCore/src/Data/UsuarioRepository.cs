/*
 * Reads and writes rows of the usuarios table through SQLite, opening a new connection from the
 * shared Database on every call and disposing it before returning. Every read goes through Mapear,
 * which maps the fixed eight-column SELECT order to a Usuario. Login runs Autenticar, then
 * PorLogin, then PorUsuario, and falls back to scanning Listar with accent-free name matching;
 * only after that does it check the active flag and the password hash. Passwords reach the table
 * only as PasswordHasher output, from Crear and CambiarContrasena.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Models;
using Torrilia.Core.Security;

namespace Torrilia.Core.Data;

public class UsuarioRepository
{
    /// <summary>
    /// Supplies a fresh connection per call; no connection is kept between calls.
    /// </summary>
    private readonly Database _db;

    public UsuarioRepository(Database db) => _db = db;

    /// <summary>Autentica por usuario exacto o por nombre (desempate).</summary>
    public Usuario? Autenticar(string usuario, string contrasena)
    {
        // PorLogin can return an inactive user, so this Activo check makes inactive accounts fail
        // even with the right password.
        var c = PorLogin(usuario);
        if (c == null || !c.Activo) return null;
        // A wrong password, an unknown login and an inactive user all give null, so callers cannot
        // tell these cases apart.
        return PasswordHasher.Verify(contrasena, c.HashContrasena) ? c : null;
    }

    /// <summary>Busca por usuario exacto (insensible a mayúsculas) y, si no, por nombre sin acentos. Si el nombre coincide con más de uno, devuelve null (ambiguo) en vez de adivinar.</summary>
    public Usuario? PorLogin(string texto)
    {
        // Null becomes an empty string and surrounding spaces are dropped, so input of only spaces
        // returns null without any query.
        texto = (texto ?? "").Trim();
        if (texto.Length == 0) return null;
        var exacto = PorUsuario(texto);
        if (exacto != null) return exacto;
        var norm = Normalizar(texto);
        // The name scan also covers inactive users, so an inactive namesake still makes a match
        // ambiguous. For example, "jose perez" matches both "José Pérez" and "JOSE PEREZ", which
        // gives two hits and therefore null.
        var coincidencias = Listar().Where(u => Normalizar(u.Nombre) == norm).ToList();
        return coincidencias.Count == 1 ? coincidencias[0] : null;
    }

    /// <summary>
    /// Lowercases the text and decomposes it to FormD, so each accented letter splits into a base
    /// letter plus a combining mark. It drops those marks and recomposes the rest, so "  Ñandú "
    /// becomes "nandu".
    /// </summary>
    private static string Normalizar(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (s ?? "").Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    public Usuario? PorUsuario(string usuario)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // SQLite's NOCASE folds only ASCII letters, so "ANA" finds "ana", but accented letters
        // must match in case; the first row read is returned.
        cmd.CommandText = "SELECT id, nombre, usuario, hash, rol, activo, creado_en, bienvenida FROM usuarios WHERE usuario = $u COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("$u", usuario.Trim());
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    public Usuario? PorId(long id)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, nombre, usuario, hash, rol, activo, creado_en, bienvenida FROM usuarios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Mapear(rd) : null;
    }

    /// <summary>
    /// With soloActivos, only rows whose activo is 1 are kept; results are ordered by nombre in
    /// both cases.
    /// </summary>
    public List<Usuario> Listar(bool soloActivos = false)
    {
        var lista = new List<Usuario>();
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, nombre, usuario, hash, rol, activo, creado_en, bienvenida FROM usuarios"
                          + (soloActivos ? " WHERE activo = 1" : "") + " ORDER BY nombre;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Mapear(rd));
        return lista;
    }

    /// <summary>Crea un usuario nuevo.</summary>
    public long Crear(string nombre, string usuario, string contrasena, Rol rol)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // The insert and last_insert_rowid run in one command on one connection, so the id
        // returned is this row's. New users start active.
        cmd.CommandText = @"INSERT INTO usuarios (nombre, usuario, hash, rol, activo, creado_en)
                            VALUES ($n, $u, $h, $r, 1, $now);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.Parameters.AddWithValue("$u", usuario);
        cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash(contrasena));
        cmd.Parameters.AddWithValue("$r", (int)rol);
        // Stored as local time in the sortable "s" format with no offset; Mapear reads it back
        // with DateTime.Parse.
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("s"));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Edita el nombre, el usuario (login) y el rol de un usuario existente (no toca la contraseña).</summary>
    public void Actualizar(long id, string nombre, string usuario, Rol rol)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Hash and activo are left untouched, so an edit keeps the password and active state; an
        // unknown id updates nothing and raises no error.
        cmd.CommandText = "UPDATE usuarios SET nombre = $n, usuario = $u, rol = $r WHERE id = $id;";
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.Parameters.AddWithValue("$u", usuario);
        cmd.Parameters.AddWithValue("$r", (int)rol);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Cuántos administradores activos hay (para no dejar el sistema sin acceso de administrador).</summary>
    public int AdminsActivos()
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // rol = 1 is Rol.Administrador; inactive administrators are not counted.
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios WHERE rol = 1 AND activo = 1;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void CambiarContrasena(long usuarioId, string nuevaContrasena)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Only the hash column changes; an unknown id updates no row.
        cmd.CommandText = "UPDATE usuarios SET hash = $h WHERE id = $id;";
        cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash(nuevaContrasena));
        cmd.Parameters.AddWithValue("$id", usuarioId);
        cmd.ExecuteNonQuery();
    }

    public void SetActivo(long usuarioId, bool activo)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE usuarios SET activo = $a WHERE id = $id;";
        // Stored as 1 or 0, matching the == 1 test in Mapear and the activo = 1 filters.
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", usuarioId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Si el usuario tiene actividad registrada (turnos o cierres autorizados, que quedan nombrados en el historial y reportes), no se debe borrar: conviene desactivarlo.</summary>
    public bool TieneActividad(long usuarioId)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Each EXISTS yields 0 or 1 and their OR is also 0 or 1, so the scalar can be compared to
        // 1.
        cmd.CommandText = @"SELECT EXISTS(SELECT 1 FROM turnos WHERE usuario_id = $id)
                                OR EXISTS(SELECT 1 FROM movimientos WHERE cerrado_por = $id);";
        cmd.Parameters.AddWithValue("$id", usuarioId);
        return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
    }

    public void Eliminar(long usuarioId)
    {
        // The activity check comes first, so a user with shifts or authorised closures raises this
        // exception instead of being deleted.
        if (TieneActividad(usuarioId)) throw new InvalidOperationException("El usuario ya tiene actividad registrada (turnos o cierres autorizados); no se puede borrar (solo desactivar).");
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM usuarios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", usuarioId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Column indices follow the SELECT order shared by PorUsuario, PorId and Listar; changing the
    /// columns of one query means changing all three and this map.
    /// </summary>
    private static Usuario Mapear(SqliteDataReader rd) => new()
    {
        Id = rd.GetInt64(0),
        Nombre = rd.GetString(1),
        Login = rd.GetString(2),
        HashContrasena = rd.GetString(3),
        Rol = (Rol)rd.GetInt32(4),
        Activo = rd.GetInt32(5) == 1,
        CreadoEn = DateTime.Parse(rd.GetString(6)),
        Bienvenida = rd.GetInt32(7) == 1,
    };

    /// <summary>Marca que el usuario ya vio la pantalla de bienvenida.</summary>
    public void MarcarBienvenida(long usuarioId)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Sets the flag to 1 only; Mapear then reads it back as Bienvenida = true.
        cmd.CommandText = "UPDATE usuarios SET bienvenida = 1 WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", usuarioId);
        cmd.ExecuteNonQuery();
    }
}
