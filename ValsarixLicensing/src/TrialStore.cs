using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Valsarix.Licensing
{
    /// <summary>
    /// Persistencia robusta de la fecha de primer uso, resistente a manipulación del reloj.
    ///
    /// El truco contra "cambiar la fecha del sistema" no es lo secreto de la fecha —trivial de
    /// adivinar, pues el usuario conoce su propio reloj—, sino que el testigo esté en varias fuentes
    /// independientes (disco + registro) y guarde las DOS fechas (la de la primera vez y la máxima vista),
    /// de modo que retroceder el reloj no baste: las fuentes discrepan y manda la mayor fecha vista.
    ///
    /// Además va firmado con una HMAC ligada a la máquina y al producto, lo que frena la edición manual del testigo.
    /// </summary>
    public sealed class TrialStore
    {
        private const string RegBase = @"Software\Valsarix\Licensing";   // CurrentUser: no requiere administrador
        private const string Version = "1";

        private readonly string _dir;          // para localizar el testigo antiguo al migrar
        private readonly string _fichero;
        private readonly string _regSub;       // subclave del testigo en el registro de este producto
        private readonly string _regValor;     // valor de registro
        private readonly byte[] _clave;
        private readonly bool _usarEspejo;     // segundo almacén fuera del registro (en disco), para macOS/Linux
        private readonly string _ficheroEspejo;

        public TrialStore(string dir, string producto)
            : this(dir, producto, !System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
        }

        // usarEspejo: guarda el segundo testigo firmado en los datos locales del usuario en lugar del registro.
        // En Windows no hace falta (hay registro); en macOS/Linux no existe.
        internal TrialStore(string dir, string producto, bool usarEspejo)
        {
            _dir = dir;
            _fichero = Path.Combine(dir, "prueba.dat");
            _regSub = RegBase + @"\" + Sanitizar(producto);
            // Nombre de valor derivado de la carpeta de datos: aísla testigos de la misma app servida bajo distintas rutas.
            _regValor = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dir))).Substring(0, 16);
            // The HMAC key mixes product and machine id. A token copied from another machine or
            // product fails the signature and is ignored as if absent.
            _clave = SHA256.HashData(Encoding.UTF8.GetBytes("valsarix-trial|" + producto + "|" + MachineId.GetRaw()));
            _usarEspejo = usarEspejo;
            _ficheroEspejo = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Valsarix", "Licensing", Sanitizar(producto), _regValor + ".dat");
        }

        /// <summary>
        /// Lee el testigo de disco y el del segundo almacén y, entre los que pasen la firma, toma la fecha de
        /// primer uso MENOR y la de último visto MAYOR, de modo que basta con que UN almacén conserve la fecha
        /// originaria. Si ninguno es válido, recurre a los testigos del formato antiguo.
        /// </summary>
        public (DateOnly? Instalado, DateOnly? UltimoVisto) Leer()
        {
            var candidatos = new List<(DateOnly? Ins, DateOnly? Vis)>();

            // Missing, unreadable or forged tokens are silently dropped rather than reported. Leer
            // cannot tell "never installed" from "tampered".
            if (TryParse(LeerFichero(), out var enDisco)) candidatos.Add(enDisco);
            if (TryParse(LeerSegundoAlmacen(), out var enSegundo)) candidatos.Add(enSegundo);

            // Si ningún registro es válido (ninguno puesto aún, o manipulados) probamos los testigos antiguos.
            if (candidatos.Count == 0) return LeerLegado();

            DateOnly? instalado = null, ultimoVisto = null;
            foreach (var c in candidatos)
            {
                // Earliest first-use and latest last-seen win across stores, so one surviving copy
                // is enough. A copy reset to a later install date, or a clock wound back, cannot
                // shorten what is already recorded.
                if (c.Ins is { } i && (instalado is not { } m || i < m)) instalado = i;
                if (c.Vis is { } v && (ultimoVisto is not { } M || v > M)) ultimoVisto = v;
            }
            return (instalado, ultimoVisto);
        }

        /// <summary>Graba el testigo completo en los dos sitios.</summary>
        public void Guardar(DateOnly? instalado, DateOnly? ultimoVisto)
        {
            var firmado = Firmar(instalado, ultimoVisto);
            // Best-effort como el resto de escrituras: si el disco es de sólo lectura, el testigo del registro
            // debe seguir escribiéndose y Leer() trabajará con ése.
            try { File.WriteAllText(_fichero, firmado); } catch { /* best-effort: por permisos o disco */ }
            // Each instance writes exactly one second store: the registry on Windows, the mirror
            // file elsewhere. Leer reads the same one.
            if (_usarEspejo) GuardarEspejo(firmado); else GuardarRegistro(firmado);
        }

        /// <summary>
        /// Borra el testigo completo: el fichero, el del registro (no el legado, que son copias antiguas) y el
        /// espejo si lo hubiera.
        /// </summary>
        public void Borrar()
        {
            try { if (File.Exists(_fichero)) File.Delete(_fichero); } catch { }
            // Legacy files are left in place. After Borrar, Leer returns their dates if they still
            // exist.
            if (_usarEspejo) BorrarEspejo(); else BorrarRegistro();
        }

        // ---- Formato y firma ----------------------------------------------

        private string Firmar(DateOnly? i, DateOnly? u)
        {
            // Null is written as day number 0, which TryParse reads back as null. A real date of
            // 0001-01-01 would therefore also come back as null.
            var ins = i?.DayNumber ?? 0;
            var vis = u?.DayNumber ?? 0;
            var carga = $"{Version}|{ins}|{vis}";
            var firma = HMACSHA256.HashData(_clave, Encoding.UTF8.GetBytes(carga));
            return carga + "|" + Convert.ToBase64String(firma);
        }

        private bool TryParse(string texto, out (DateOnly? Instalado, DateOnly? UltimoVisto) rec)
        {
            rec = (null, null);
            if (string.IsNullOrWhiteSpace(texto)) return false;

            var partes = texto.Split('|');
            // Changing Version makes every stored token fail this check, and Leer then falls back
            // to the legacy files.
            if (partes.Length != 4 || partes[0] != Version) return false;

            byte[] firma;
            try { firma = Convert.FromBase64String(partes[3]); } catch { return false; }

            // The MAC is recomputed over the raw text fields before parsing them. Any edit to the
            // digits, even one that still parses to the same number, is rejected.
            var esperada = HMACSHA256.HashData(_clave, Encoding.UTF8.GetBytes($"{partes[0]}|{partes[1]}|{partes[2]}"));
            // FixedTimeEquals returns false on a length mismatch, so a truncated or padded Base64
            // signature simply fails here.
            if (!CryptographicOperations.FixedTimeEquals(firma, esperada)) return false;

            if (!int.TryParse(partes[1], out var ins) || !int.TryParse(partes[2], out var vis)) return false;
            rec = (ins == 0 ? null : DateOnly.FromDayNumber(ins),
                   vis == 0 ? null : DateOnly.FromDayNumber(vis));
            return true;
        }

        // ---- Almacén 1: fichero en disco ----------------------------------

        private string LeerFichero()
        {
            // Trim drops a trailing newline added by hand or by an editor. The signature covers
            // only the trimmed text.
            try { return File.Exists(_fichero) ? File.ReadAllText(_fichero).Trim() : null; }
            catch { return null; }
        }

        /// <summary>Segundo testigo: el del registro (Windows) o el espejo por fichero (macOS/Linux).</summary>
        private string? LeerSegundoAlmacen() => _usarEspejo ? LeerEspejo() : LeerRegistro();

        // ---- Almacén 2 (Windows): registro de usuario ---------------------

        private void GuardarRegistro(string firmado)
        {
            try
            {
                // CreateSubKey opens the subkey or creates the whole path under HKCU. No elevation
                // is needed.
                using var clave = Registry.CurrentUser.CreateSubKey(_regSub);
                clave?.SetValue(_regValor, firmado);
            }
            catch { /* best-effort */ }
        }

        private string? LeerRegistro()
        {
            try
            {
                using var clave = Registry.CurrentUser.OpenSubKey(_regSub);
                return clave?.GetValue(_regValor) as string;
            }
            catch { return null; }
        }

        private void BorrarRegistro()
        {
            try
            {
                using var clave = Registry.CurrentUser.OpenSubKey(_regSub, writable: true);
                // A missing value is not an error, so Borrar can run repeatedly.
                clave?.DeleteValue(_regValor, throwOnMissingValue: false);
            }
            catch { /* best-effort */ }
        }

        // ---- Almacén 2 (macOS/Linux): espejo en los datos locales del usuario -------

        // Sin registro en estos sistemas, el segundo testigo va en los datos locales del usuario, fuera de la
        // carpeta de datos del producto, de modo que borrar ésta no basta y la fecha sobrevive.
        private void GuardarEspejo(string firmado)
        {
            try
            {
                // The directory is created first because LocalApplicationData may not yet contain
                // the product folder.
                Directory.CreateDirectory(Path.GetDirectoryName(_ficheroEspejo)!);
                File.WriteAllText(_ficheroEspejo, firmado);
            }
            catch { /* best-effort */ }
        }

        private string? LeerEspejo()
        {
            try { return File.Exists(_ficheroEspejo) ? File.ReadAllText(_ficheroEspejo).Trim() : null; }
            catch { return null; }
        }

        private void BorrarEspejo()
        {
            try { if (File.Exists(_ficheroEspejo)) File.Delete(_ficheroEspejo); }
            catch { }
        }

        // ---- Testigos del formato antiguo (un par de ficheros, texto plano) --

        private (DateOnly? Instalado, DateOnly? UltimoVisto) LeerLegado()
        {
            var hoy = DateOnly.FromDateTime(DateTime.Today);
            var instalado = LegadoFecha(Path.Combine(_dir, "instalado.dat"));
            // A legacy install date in the future is clamped to today so an unsigned file cannot
            // extend the trial. Last-seen is passed through unclamped.
            if (instalado is { } i && i > hoy) instalado = hoy;
            var ultimoVisto = LegadoFecha(Path.Combine(_dir, "ultimo.dat"));
            return (instalado, ultimoVisto);
        }

        private static DateOnly? LegadoFecha(string path)
        {
            // Best-effort, como el resto de I/O de este fichero: un testigo antiguo ilegible (ACL, bloqueo
            // transitorio) era simplemente una prueba sin datos, no motivo para lanzar desde la app en marcha.
            try { return File.Exists(path) && DateOnly.TryParse(File.ReadAllText(path).Trim(), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null; }
            catch { return null; }
        }

        private static string Sanitizar(string s)
        {
            var limpio = new string(s.Where(char.IsLetterOrDigit).ToArray());
            // Names with no letters or digits all map to "Producto" and share one subkey and
            // mirror folder. Only the path-derived value name then separates them.
            return limpio.Length == 0 ? "Producto" : limpio;
        }
    }
}
