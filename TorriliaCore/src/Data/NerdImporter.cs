using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Torrilia.Core.Data;

/// <summary>
/// Importa la historia del sistema NERD desde los archivos .nerd de una carpeta
/// (nombres yyyy-MM.nerd o yyyy-MM-dd.nerd). Cada línea registra un ticket:
/// opcionalmente monto y/o folio, seguidos de la fecha de entrada.
/// Las líneas con monto se guardan como cobradas (salida = entrada); las demás
/// quedan como entradas sin salida. Si falta el folio se genera uno por día.
/// </summary>
public class NerdImporter
{
    private static readonly Regex NombreValido =
        new(@"^\d{4}-\d{2}(-\d{2})?\.nerd$", RegexOptions.IgnoreCase);
    private static readonly string[] FormatosFecha = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
    private static readonly decimal MontoMaximoRazonable = 100000m;

    private readonly Database _db;

    public NerdImporter(Database db) => _db = db;

    public Resultado Importar(string carpeta)
    {
        var entradas = 0;
        var cobradas = 0;
        var omitidas = 0;
        var archivos = 0;
        // Folios already assigned during this import, so duplicates within the run get a numbered
        // suffix instead of being lost.
        var usados = new HashSet<string>();
        var seqPorDia = new Dictionary<string, int>();

        using var con = _db.Abrir();
        // Everything runs in one transaction: an exception rolls back the whole import, and
        // batching the inserts keeps it fast.
        using var tx = con.BeginTransaction();

        foreach (var ruta in Directory.EnumerateFiles(carpeta, "*.nerd"))
        {
            if (!NombreValido.IsMatch(Path.GetFileName(ruta))) continue;
            archivos++;

            foreach (var crudo in File.ReadLines(ruta))
            {
                // Trims a byte order mark left at the start of a file's first line so the first
                // token parses.
                var linea = crudo.Trim().TrimStart('\uFEFF');
                if (linea.Length == 0) continue;

                if (!TryParse(linea, out var entrada, out var monto, out var folioOrig))
                {
                    omitidas++;
                    continue;
                }

                var folio = ResolverFolio(folioOrig, entrada, usados, seqPorDia);
                using var cmd = con.CreateCommand();
                // INSERT OR IGNORE skips a row that clashes with an existing constraint; such a row
                // changes nothing and is counted as omitted, not as imported.
                cmd.CommandText = @"INSERT OR IGNORE INTO movimientos
                    (folio, entrada, salida, monto, reimpresiones, extraviado)
                    VALUES ($folio, $entrada, $salida, $monto, 0, 0);";
                cmd.Parameters.AddWithValue("$folio", folio);
                cmd.Parameters.AddWithValue("$entrada", entrada.ToString("s"));
                // A line with an amount is stored as already charged, with salida equal to
                // entrada; without an amount the vehicle stays inside.
                cmd.Parameters.AddWithValue("$salida", monto is null ? DBNull.Value : entrada.ToString("s"));
                cmd.Parameters.AddWithValue("$monto", monto is null ? DBNull.Value : monto.Value);
                if (cmd.ExecuteNonQuery() == 0) omitidas++;
                else if (monto is null) entradas++;
                else cobradas++;
            }
        }

        tx.Commit();
        return new Resultado(entradas, cobradas, omitidas, archivos);
    }

    /// <summary>
    /// Parser por conteo de tokens. Los dos últimos tokens son la fecha
    /// yyyy-MM-dd HH:mm[:ss]. Con un token previo: folio (6+ dígitos) o monto.
    /// Con dos: monto y folio.
    /// </summary>
    private static bool TryParse(string line, out DateTime entrada, out decimal? monto, out string? folioOrig)
    {
        entrada = default;
        monto = null;
        folioOrig = null;

        // A null separator splits on any whitespace, and empty entries are dropped so repeated
        // spaces do not add tokens.
        var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length < 2) return false;
        // The date is always the last two tokens, e.g. "120.00 004512 2023-05-01 08:15" gives date
        // "2023-05-01 08:15".
        if (!DateTime.TryParseExact($"{t[^2]} {t[^1]}", FormatosFecha,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out entrada))
            return false;

        switch (t.Length - 2)   // cuántos tokens preceden a la fecha
        {
            case 0:
                return true;
            case 1:
                var unico = t[0];
                // A lone token is checked as a folio first, so a 6+ digit number such as "100000"
                // is a folio even though it could also be an amount.
                if (EsFolio(unico)) { folioOrig = unico; return true; }
                if (EsMonto(unico, out var m)) { monto = m; return true; }
                return false;
            case 2:
                // With two leading tokens the first must be a valid amount; the second is taken as
                // the folio without checking.
                if (!EsMonto(t[0], out var monto2)) return false;
                monto = monto2; folioOrig = t[1];
                return true;
            default:
                return false;
        }
    }

    private static bool EsFolio(string t) => t.Length >= 6 && long.TryParse(t, out _);

    private static bool EsMonto(string t, out decimal valor) =>
        decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out valor) &&
        valor >= 0m && valor < MontoMaximoRazonable;

    private static string ResolverFolio(string? original, DateTime entrada,
        HashSet<string> usados, Dictionary<string, int> seq)
    {
        string candidato;
        if (!string.IsNullOrEmpty(original)) candidato = original;
        else
        {
            var dia = entrada.ToString("yyyyMMdd");
            var n = seq.TryGetValue(dia, out var previo) ? previo + 1 : 1;
            seq[dia] = n;
            // A missing folio becomes the day plus a sequence, e.g. the third on 1 May 2023 is
            // "20230501-000003".
            candidato = $"{dia}-{n:D6}";
        }

        var final = candidato;
        var sufijo = 1;
        // On a clash the suffix rises until the folio is unused: "123456", then "123456-1",
        // "123456-2".
        while (!usados.Add(final))
            final = $"{candidato}-{sufijo++}";
        return final;
    }

    public record Resultado(int Entradas, int Cobradas, int Omitidas, int Archivos);
}
