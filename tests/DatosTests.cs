/*
 * Checks the storage layer: the contents of a new database file, the migration of an older schema,
 * typed configuration values, the opening-hours formatter, password hashing and user accounts.
 * ArchivoViejoSeMigra writes old-format tables with SQLite directly before the context first opens
 * the file, so the migration runs on real old data.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core;
using Torrilia.Core.Models;
using Torrilia.Core.Security;
using Torrilia.Core.Services;

namespace Torrilia.Tests;

public class DatosTests : BaseTemporal
{
    [Fact]
    public void ArchivoNuevoTraeTablasConfigYAdmin()
    {
        using (var c = Ctx.Db.Abrir())
        using (var cmd = c.CreateCommand())
        {
            // Counts the eight expected tables by name in sqlite_master.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('config','usuarios','turnos','movimientos','pensiones','convenios','productos','ventas');";
            Assert.Equal(8L, cmd.ExecuteScalar());
        }
        Assert.Equal("20", Ctx.Config.Get("precio_hora"));
        // The seeded defaults include an hourly price of 20 and a default-password flag of "1".
        Assert.Equal("1", Ctx.Config.Get("admin_clave_default"));
        var admin = Ctx.Usuarios.Autenticar("admin", "admin");
        Assert.Equal(Rol.Administrador, admin!.Rol);
        // Abrir otra vez el mismo archivo no duplica al admin ni pisa lo configurado.
        Ctx.Config.Set("precio_hora", "25");
        // A second context on the same file is expected not to reseed, so one user and the changed
        // price remain.
        var otra = new TorriliaContext(RutaDb);
        Assert.Single(otra.Usuarios.Listar());
        Assert.Equal("25", otra.Config.Get("precio_hora"));
    }

    [Fact]
    public void ArchivoViejoSeMigra()
    {
        // The old schema has only cobertura_horas in convenios, no plate or closing columns in
        // movimientos and no welcome column in usuarios.
        Directory.CreateDirectory(Dir);
        using (var c = new SqliteConnection("Data Source=" + RutaDb))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE usuarios (id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL, usuario TEXT NOT NULL UNIQUE,
                    hash TEXT NOT NULL, rol INTEGER NOT NULL DEFAULT 0, activo INTEGER NOT NULL DEFAULT 1, creado_en TEXT NOT NULL);
                CREATE TABLE movimientos (id INTEGER PRIMARY KEY AUTOINCREMENT, folio TEXT NOT NULL UNIQUE, entrada TEXT NOT NULL,
                    salida TEXT, monto REAL, turno_entrada_id INTEGER, turno_cobro_id INTEGER,
                    reimpresiones INTEGER NOT NULL DEFAULT 0, extraviado INTEGER NOT NULL DEFAULT 0, pension_id INTEGER);
                CREATE TABLE convenios (id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL,
                    cobertura_horas REAL NOT NULL DEFAULT 1, telefono TEXT, activo INTEGER NOT NULL DEFAULT 1);
                INSERT INTO convenios (nombre, cobertura_horas) VALUES ('Caja Popular', 2);
                INSERT INTO movimientos (folio, entrada) VALUES ('7', '2024-01-01T08:00:00');
                """;
            cmd.ExecuteNonQuery();
        }
        // Releases pooled connections to the file before the context opens it.
        SqliteConnection.ClearAllPools();

        var conv = Ctx.Convenios.PorId(1)!;
        Assert.Equal(TipoConvenio.Horas, conv.Tipo);
        // The old hour coverage of 2 is expected to become an agreement of type Horas with value
        // 2.
        Assert.Equal(2m, conv.Valor);
        var mov = Ctx.Movimientos.PorFolio("7")!;
        Assert.Null(mov.Placa);
        Assert.Null(mov.MotivoCierre);
        // The existing admin is expected to come out of the migration with Bienvenida false.
        Assert.False(Ctx.Usuarios.PorUsuario("admin")!.Bienvenida);
    }

    [Fact]
    public void ValoresDeConfiguracion()
    {
        Ctx.Config.Set("x", "12.5");
        Assert.Equal(12.5m, Ctx.Config.GetDecimal("x"));
        // GetInt does not take "12.5" and returns the fallback 7, while GetDecimal reads 12.5.
        Assert.Equal(7, Ctx.Config.GetInt("x", 7));
        Assert.Equal(3m, Ctx.Config.GetDecimal("falta", 3m));
        Ctx.Config.Set("x", "40");
        Assert.Equal(40, Ctx.Config.GetInt("x"));
    }

    [Fact]
    public void HorarioFormatear()
    {
        // Spaces are trimmed and 24-hour ranges come back in 12-hour form, as the range and the
        // closing time.
        Assert.Equal(("9:00 a.m. a 9:30 p.m.", "9:30 p.m."), Horario.Formatear(" 09:00-21:30 "));
        // 00:15 becomes 12:15 a.m. and 12:15 becomes 12:15 p.m.
        Assert.Equal(("12:15 a.m. a 12:15 p.m.", "12:15 p.m."), Horario.Formatear("00:15-12:15"));
        Assert.Equal(("Cerrado hoy", (string?)null), Horario.Formatear("CERRADO"));
        // A single time without a range, or null, gives (null, null).
        Assert.Equal(((string?)null, (string?)null), Horario.Formatear("8:00"));
        Assert.Equal(((string?)null, (string?)null), Horario.Formatear(null));
    }

    [Fact]
    public void PasswordHasherVerifica()
    {
        var h = PasswordHasher.Hash("secreta");
        // Two hashes of the same password differ, yet both verify.
        Assert.NotEqual(h, PasswordHasher.Hash("secreta"));
        Assert.True(PasswordHasher.Verify("secreta", h));
        Assert.False(PasswordHasher.Verify("Secreta", h));
        // A stored value in an unrecognised format verifies as false.
        Assert.False(PasswordHasher.Verify("secreta", "sha1$abc"));
    }

    [Fact]
    public void Usuarios()
    {
        var u = Ctx.Usuarios;
        // Usernames match regardless of case.
        Assert.NotNull(u.Autenticar("ADMIN", "admin"));
        Assert.Null(u.Autenticar("admin", "otra"));

        var jose = u.Crear("José Pérez", "jperez", "1234", Rol.Operador);
        // Login also accepts the display name without accents or capitals, so "jose perez" finds
        // José Pérez.
        Assert.Equal(jose, u.Autenticar("jose perez", "1234")!.Id);
        u.Actualizar(jose, "José Pérez", "pepe", Rol.Administrador);
        u.CambiarContrasena(jose, "nueva");
        Assert.Equal(Rol.Administrador, u.Autenticar("pepe", "nueva")!.Rol);
        // There are two active administrators: the seeded admin and jose after his role change.
        Assert.Equal(2, u.AdminsActivos());

        u.SetActivo(jose, false);
        Assert.Null(u.Autenticar("pepe", "nueva"));
        // A deactivated user cannot log in and no longer counts as an active administrator.
        Assert.Equal(1, u.AdminsActivos());

        // Dos usuarios con el mismo nombre: el nombre ya no identifica a ninguno.
        u.Crear("Ana", "ana1", "x", Rol.Operador);
        var ana2 = u.Crear("Ana", "ana2", "x", Rol.Operador);
        // Login by "ana" fails even though both accounts have password x.
        Assert.Null(u.Autenticar("ana", "x"));

        u.Eliminar(ana2);
        Assert.Null(u.PorId(ana2));
        Ctx.Turnos.Abrir(jose, 0);
        // A user without shifts can be deleted, but one who opened a shift makes Eliminar throw.
        Assert.Throws<InvalidOperationException>(() => u.Eliminar(jose));
    }
}
