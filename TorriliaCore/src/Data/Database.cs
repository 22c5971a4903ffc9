using System.IO;
using Microsoft.Data.Sqlite;
using Torrilia.Core.Security;

namespace Torrilia.Core.Data;

/// <summary>
/// Acceso a la base SQLite local (config, usuarios y — más adelante — el historial de
/// movimientos del parking). Las esquina(s) del parking son 100% offline: este archivo es
/// el único estado que necesitan.
///
/// Fuente de verdad: ../../../docs/esquema-sqlite.sql
/// </summary>
public class Database
{
    private readonly string _connString;

    /// <summary>Ruta física del archivo .db.</summary>
    public string RutaArchivo { get; }

    // Se copia tal cual de docs/esquema-sqlite.sql, mismo orden.
    private const string Esquema = @"
CREATE TABLE IF NOT EXISTS config (
    clave TEXT PRIMARY KEY,
    valor TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS usuarios (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre        TEXT NOT NULL,
    usuario       TEXT NOT NULL UNIQUE,
    hash          TEXT NOT NULL,
    rol           INTEGER NOT NULL DEFAULT 0,
    activo        INTEGER NOT NULL DEFAULT 1,
    creado_en     TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS turnos (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario_id        INTEGER NOT NULL REFERENCES usuarios(id),
    apertura          TEXT NOT NULL,
    cierre            TEXT,
    fondo_inicial     REAL NOT NULL DEFAULT 0,
    efectivo_contado  REAL
);

CREATE TABLE IF NOT EXISTS pensiones (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre          TEXT NOT NULL,
    placa           TEXT NOT NULL,
    telefono        TEXT,
    tarifa_mensual  REAL NOT NULL,
    vigente_hasta   TEXT NOT NULL,
    activo          INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS pagos_pension (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    pension_id      INTEGER NOT NULL REFERENCES pensiones(id),
    fecha           TEXT NOT NULL,
    monto           REAL NOT NULL,
    nueva_vigencia  TEXT NOT NULL,
    turno_id        INTEGER REFERENCES turnos(id)
);

CREATE TABLE IF NOT EXISTS movimientos (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    folio             TEXT NOT NULL UNIQUE,
    entrada           TEXT NOT NULL,
    salida            TEXT,
    monto             REAL,
    turno_entrada_id  INTEGER REFERENCES turnos(id),
    turno_cobro_id    INTEGER REFERENCES turnos(id),
    reimpresiones     INTEGER NOT NULL DEFAULT 0,
    extraviado        INTEGER NOT NULL DEFAULT 0,
    pension_id        INTEGER REFERENCES pensiones(id),
    placa             TEXT,
    marca             TEXT,
    modelo            TEXT,
    color             TEXT,
    convenio_id       INTEGER REFERENCES convenios(id),
    monto_convenio    REAL,
    convenio_pago_id  INTEGER REFERENCES pagos_convenio(id),   -- NULL = por cobrar; fijo = ya liquidado
    motivo_cierre     TEXT,                                    -- fuga|cortesia|extraviado|abandonado|error (cerrado sin cobro)
    cerrado_por       INTEGER REFERENCES usuarios(id)          -- admin que autorizó el cierre por motivo
);
CREATE INDEX IF NOT EXISTS ix_mov_entrada ON movimientos(entrada);
CREATE INDEX IF NOT EXISTS ix_mov_salida  ON movimientos(salida);

CREATE TABLE IF NOT EXISTS tarifas_evento (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre       TEXT NOT NULL,
    desde        TEXT NOT NULL,
    hasta        TEXT NOT NULL,
    precio_hora  REAL NOT NULL,
    activo       INTEGER NOT NULL DEFAULT 1
);

-- ===== Convenios (post-pago, ej. caja popular) =====
-- La caja le cubre a sus clientes 'cobertura_horas' de la tarifa NORMAL; el cliente paga la
-- diferencia y lo que cubre la caja queda por cobrar (movimientos.monto_convenio), a liquidar
-- después. Gemelo invertido de pensiones (que pre-pagan).
CREATE TABLE IF NOT EXISTS convenios (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre           TEXT NOT NULL,
    cobertura_horas  REAL NOT NULL DEFAULT 1,      -- vestigial: reemplazado por tipo/valor (se conserva por compatibilidad de migración)
    tipo             INTEGER NOT NULL DEFAULT 0,   -- TipoConvenio: 0=horas, 1=%, 2=$ fijo, 3=tarifa plana al cliente
    valor            REAL NOT NULL DEFAULT 1,      -- horas / % / $ a descontar / $ tope al cliente, según tipo
    telefono         TEXT,
    activo           INTEGER NOT NULL DEFAULT 1
);

-- Liquidación de un convenio: la caja paga los boletos acumulados. turno_id lo mete al MISMO
-- corte de caja (igual que pagos_pension).
CREATE TABLE IF NOT EXISTS pagos_convenio (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    convenio_id  INTEGER NOT NULL REFERENCES convenios(id),
    fecha        TEXT NOT NULL,
    monto        REAL NOT NULL,
    desde        TEXT,
    hasta        TEXT,
    boletos      INTEGER NOT NULL DEFAULT 0,
    turno_id     INTEGER REFERENCES turnos(id)
);
CREATE INDEX IF NOT EXISTS ix_pagoconv_conv ON pagos_convenio(convenio_id);

-- ===== Tiendita / Punto de venta (v1.1) =====
-- Catálogo de productos (golosinas, refrescos, aguas). Baja lógica con activo=0
-- (nunca DELETE si tiene ventas: venta_items lo referencia).
CREATE TABLE IF NOT EXISTS productos (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo        TEXT UNIQUE,                       -- código de barras EAN/UPC (opcional, NULL si no tiene)
    nombre        TEXT NOT NULL,
    precio        REAL NOT NULL,
    costo         REAL NOT NULL DEFAULT 0,
    existencia    REAL NOT NULL DEFAULT 0,
    stock_minimo  REAL NOT NULL DEFAULT 0,
    activo        INTEGER NOT NULL DEFAULT 1,
    creado_en     TEXT NOT NULL
);

-- Cabecera de la venta. turno_id = la llave que la mete al MISMO corte de caja
-- (igual que movimientos.turno_cobro_id y pagos_pension.turno_id).
CREATE TABLE IF NOT EXISTS ventas (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    folio             TEXT NOT NULL UNIQUE,
    fecha             TEXT NOT NULL,
    total             REAL NOT NULL,
    efectivo_recibido REAL,
    cambio            REAL,
    usuario_id        INTEGER REFERENCES usuarios(id),
    turno_id          INTEGER REFERENCES turnos(id)
);
CREATE INDEX IF NOT EXISTS ix_venta_fecha ON ventas(fecha);
CREATE INDEX IF NOT EXISTS ix_venta_turno ON ventas(turno_id);

-- Renglones del carrito. Guarda SNAPSHOT (descripcion + precio_unit + importe) para que
-- editar el precio del producto después NO altere ventas ni cortes ya cerrados.
CREATE TABLE IF NOT EXISTS venta_items (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id     INTEGER NOT NULL REFERENCES ventas(id),
    producto_id  INTEGER REFERENCES productos(id),
    descripcion  TEXT NOT NULL,
    cantidad     REAL NOT NULL,
    precio_unit  REAL NOT NULL,
    importe      REAL NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_vitem_venta ON venta_items(venta_id);

-- Kardex de existencias. tipo: 0=venta(-), 1=compra(+), 2=ajuste, 3=merma. cantidad con signo.
CREATE TABLE IF NOT EXISTS inventario_mov (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    producto_id  INTEGER NOT NULL REFERENCES productos(id),
    fecha        TEXT NOT NULL,
    tipo         INTEGER NOT NULL,
    cantidad     REAL NOT NULL,
    venta_id     INTEGER REFERENCES ventas(id),
    turno_id     INTEGER REFERENCES turnos(id),
    usuario_id   INTEGER REFERENCES usuarios(id),
    nota         TEXT
);
CREATE INDEX IF NOT EXISTS ix_invmov_prod ON inventario_mov(producto_id);
";

    public Database(string rutaArchivo)
    {
        RutaArchivo = rutaArchivo;
        // ReadWriteCreate lets the first Open create the .db file if it is missing. The directory,
        // though, has to exist first, and Inicializar creates it.
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = rutaArchivo,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
    }

    /// <summary>Abre una conexión nueva con integridad referencial + WAL activados.</summary>
    public SqliteConnection Abrir()
    {
        var conn = new SqliteConnection(_connString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Crea el archivo (si no existe) y aplica el esquema de forma idempotente
    /// (CREATE TABLE IF NOT EXISTS). Siembra defaults y el admin inicial SOLO la primera vez.
    /// </summary>
    public void Inicializar()
    {
        // A bare file name has no directory part. In that case nothing is created and the file
        // goes in the working directory.
        var dir = Path.GetDirectoryName(RutaArchivo);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        using var conn = Abrir();
        using var cmd = conn.CreateCommand();
        // The whole script runs in one ExecuteNonQuery. Every statement is IF NOT EXISTS, so
        // running it again on an existing file only adds the tables that are missing.
        cmd.CommandText = Esquema;
        cmd.ExecuteNonQuery();
        Migrar(conn);                 // ANTES del seed: SembrarConfig/SembrarAdmin insertan filas
                                      // con columnas (convenios.tipo/valor, movimientos.convenio_*)
                                      // que en un .db viejo recién migrado todavía no existen.
        SembrarConfig(conn);
        SembrarAdmin(conn);
    }

    /// <summary>
    /// Migraciones incrementales sobre un .db existente. CREATE TABLE IF NOT EXISTS (arriba)
    /// solo aplica al crear de cero: en un .db ya en uso NO agrega columnas nuevas, así que
    /// las añadimos a mano aquí (idempotente: se salta si la columna ya existe). Por ahora:
    ///  - la captura de datos del vehículo añadió placa/marca/modelo/color a movimientos.
    ///  - usuarios.bienvenida.
    ///  - convenios: movimientos.convenio_id/monto_convenio/convenio_pago_id y convenios.tipo/valor.
    ///  - cierre sin cobro: movimientos.motivo_cierre/cerrado_por.
    /// </summary>
    private static void Migrar(SqliteConnection conn)
    {
        // The order of these calls does not matter, since each one checks its own column. New
        // columns must be added here as well as in Esquema, or older files will never get them.
        AsegurarColumna(conn, "movimientos", "placa", "TEXT");
        AsegurarColumna(conn, "movimientos", "marca", "TEXT");
        AsegurarColumna(conn, "movimientos", "modelo", "TEXT");
        AsegurarColumna(conn, "movimientos", "color", "TEXT");
        // SQLite's ADD COLUMN with NOT NULL requires a default, which is why the default is part
        // of the type text.
        AsegurarColumna(conn, "usuarios", "bienvenida", "INTEGER NOT NULL DEFAULT 0");
        AsegurarColumna(conn, "movimientos", "convenio_id", "INTEGER");
        AsegurarColumna(conn, "movimientos", "monto_convenio", "REAL");
        AsegurarColumna(conn, "movimientos", "convenio_pago_id", "INTEGER");
        AsegurarColumna(conn, "movimientos", "motivo_cierre", "TEXT");
        AsegurarColumna(conn, "movimientos", "cerrado_por", "INTEGER");
        AsegurarColumna(conn, "convenios", "tipo", "INTEGER NOT NULL DEFAULT 0");
        // valor is added as nullable, unlike the NOT NULL DEFAULT 1 in Esquema, so existing rows
        // start as NULL. The update below can then tell them apart from new rows and fill them.
        AsegurarColumna(conn, "convenios", "valor", "REAL");
        // Preserva los convenios existentes al pasar de "cobertura del cliente" a "cobertura para
        // la caja": su cobertura_horas equivalía a horas de tarifa regular = descuento calendario.
        using (var cmd = conn.CreateCommand())
        {
            // This must run after valor is added. On a fresh file valor is never NULL, so it
            // changes nothing, and running it again later is also a no-op. An old agreement with
            // cobertura_horas 2 ends up with valor 2 under tipo 0 (hours).
            cmd.CommandText = "UPDATE convenios SET valor = cobertura_horas WHERE valor IS NULL;";
            cmd.ExecuteNonQuery();
        }
    }

    private static void AsegurarColumna(SqliteConnection conn, string tabla, string columna, string tipo)
    {
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{tabla}') WHERE name = $c;";
            chk.Parameters.AddWithValue("$c", columna);
            if (Convert.ToInt64(chk.ExecuteScalar()) > 0) return;   // ya existe, nada que hacer
        }
        using (var alt = conn.CreateCommand())
        {
            // ALTER TABLE cannot take parameters, so the names and type are spliced in as text.
            // Callers here pass only fixed strings.
            alt.CommandText = $"ALTER TABLE {tabla} ADD COLUMN {columna} {tipo};";
            alt.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Defaults de negocio. OR IGNORE: nunca pisa un valor que ya haya
    /// configurado el cliente (la impresora se elige hasta tenerla prendida). El nombre
    /// COMERCIAL es configurable (negocio_linea1..3).
    /// </summary>
    private static void SembrarConfig(SqliteConnection conn)
    {
        // Every key is inserted with OR IGNORE, so re-running only fills keys that are missing. A
        // key added to this list later reaches existing installations with its default, and
        // changing a default here never updates a stored value.
        Poner(conn, "negocio_linea1", "ESTACIONAMIENTO");   // nombre comercial partido en dos líneas
        Poner(conn, "negocio_linea2", "LOS PINOS");
        Poner(conn, "negocio_linea3", "ZONA CENTRO");
        Poner(conn, "logo_ruta", "");
        Poner(conn, "tipo_codigo", "barcode");      // improvisado: el QR no se podía escanear
        Poner(conn, "ancho_papel_mm", "58");
        Poner(conn, "impresora", "");
        Poner(conn, "precio_hora", "20");
        Poner(conn, "tarifa_extravio", "100");
        Poner(conn, "moneda", "MXN");
        Poner(conn, "minutos_gracia", "10");
        Poner(conn, "leyenda_ticket", "El pago de este ticket es solamente por el uso de suelo. El estacionamiento no se hace responsable por robos totales o parciales, accidentes en el vehículo o daños causados a terceros.");
        Poner(conn, "admin_clave_default", "1");
        Poner(conn, "pedir_placa", "0");
        Poner(conn, "pedir_datos_vehiculo", "0");
        Poner(conn, "imprimir_placa_ticket", "1");
        Poner(conn, "setup_completo", "0");
        Poner(conn, "apariencia.tema", "Original");
        Poner(conn, "apariencia.acento", "");
        Poner(conn, "pos.imprimir_ticket_venta", "1");
        Poner(conn, "pos.permitir_stock_negativo", "0");
        Poner(conn, "pos.abrir_cajon", "0");
    }

    private static void Poner(SqliteConnection conn, string clave, string valor)
    {
        using var cmd = conn.CreateCommand();
        // The unique key is the primary key clave. A duplicate is skipped silently instead of
        // raising an error.
        cmd.CommandText = "INSERT OR IGNORE INTO config (clave, valor) VALUES ($k, $v);";
        cmd.Parameters.AddWithValue("$k", clave);
        cmd.Parameters.AddWithValue("$v", valor);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Crea el admin inicial con la clave por defecto 'admin', solo si aún no hay usuarios.
    /// </summary>
    private static void SembrarAdmin(SqliteConnection conn)
    {
        using (var chk = conn.CreateCommand())
        {
            // The check counts all users, including inactive ones. A file whose users are all
            // deactivated does not get a new admin.
            chk.CommandText = "SELECT COUNT(*) FROM usuarios;";
            if (Convert.ToInt64(chk.ExecuteScalar()) > 0) return;  // ya existe al menos un operador
        }

        using var cmd = conn.CreateCommand();
        // rol 1 and activo 1 are written explicitly instead of relying on the column defaults (rol
        // 0).
        cmd.CommandText = @"INSERT INTO usuarios (nombre, usuario, hash, rol, activo, creado_en)
                            VALUES ('Administrador', 'admin', $h, 1, 1, $now);";
        // Only the hash is stored. Its format is whatever PasswordHasher produces, and logins must
        // verify against that same hasher.
        cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash("admin"));
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("s"));
        cmd.ExecuteNonQuery();
    }
}
