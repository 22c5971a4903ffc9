using Microsoft.Data.Sqlite;
using Torrilia.Core.Data;

namespace Torrilia.Core.Services;

/// <summary>
/// Respaldo y restauración de la base SQLite. Torrilia guarda toda la información
/// (turnos, pensiones, precios, usuarios) en un solo archivo, así que respaldar
/// es simplemente copiar ese archivo de forma segura.
///
/// Usamos la API de backup de SQLite (en lugar de copiar el .db sin más) para
/// que el respaldo sea consistente aunque la base esté en modo WAL y en uso.
/// </summary>
public class BackupService
{
    private readonly Database _db;

    public BackupService(Database db) => _db = db;

    /// <summary>Nombre sugerido para un respaldo nuevo, con la fecha y hora.</summary>
    public string NombreSugerido() =>
        $"Torrilia-respaldo-{DateTime.Now:yyyy-MM-dd_HHmm}.db";

    /// <summary>
    /// Crea una copia consistente de la base en la ruta indicada.
    /// Sobrescribe el archivo de destino si ya existía.
    /// </summary>
    public void Respaldar(string destino)
    {
        var carpeta = Path.GetDirectoryName(destino);
        // A bare file name gives no folder; the backup then lands in the current directory and no
        // folder is created.
        if (!string.IsNullOrEmpty(carpeta))
            Directory.CreateDirectory(carpeta);

        using var origen = _db.Abrir();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = destino,
            Mode = SqliteOpenMode.ReadWriteCreate,
            // Sin pool, cerrar la conexión cierra de verdad el archivo del respaldo.
            Pooling = false,
        };
        using var copia = new SqliteConnection(builder.ToString());
        copia.Open();
        // The backup API copies a consistent snapshot through an open connection, so the source
        // may be in use while this runs.
        origen.BackupDatabase(copia);
        // Al cerrar la conexión SQLite termina de escribir y libera el archivo,
        // de modo que el respaldo queda listo para copiarse o restaurarse.
    }

    /// <summary>Indica si un archivo parece ser un respaldo válido de Torrilia.</summary>
    public bool EsRespaldoValido(string origen)
    {
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = origen,
                Mode = SqliteOpenMode.ReadOnly,
            };
            using var cn = new SqliteConnection(builder.ToString());
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' " +
                "AND name IN ('movimientos','usuarios','config');";
            // All three named tables must exist. A missing file, a non-SQLite file or any open
            // failure falls into the catch and yields false.
            return Convert.ToInt64(cmd.ExecuteScalar()) >= 3;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reemplaza la base actual con la de un respaldo. Borra los archivos WAL/SHM
    /// para no mezclar dos estados, y vacía el pool de conexiones.
    /// </summary>
    public void Restaurar(string origen)
    {
        if (!EsRespaldoValido(origen))
            throw new InvalidOperationException(
                "El archivo no es un respaldo válido de Torrilia.");

        // Pooled connections may still hold the current file open; they are released before the
        // file is overwritten.
        SqliteConnection.ClearAllPools();
        File.Copy(origen, _db.RutaArchivo, overwrite: true);

        // Los archivos auxiliares del modo WAL pertenecen al estado anterior.
        foreach (var sufijo in new[] { "-wal", "-shm" })
        {
            // If left in place, a stale -wal file would be applied on top of the restored database
            // the next time it is opened.
            var aux = _db.RutaArchivo + sufijo;
            if (File.Exists(aux)) File.Delete(aux);
        }
    }
}
