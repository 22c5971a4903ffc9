/*
 * Builds vehicle-stay activity reports for a date range from a SQLite database reached through
 * Database.Abrir. Generar runs one aggregate query per source table (stays, pension payments,
 * sales, agreement payments) to fill a ReporteResumen. It then runs four grouped-by-day queries
 * whose rows are merged by date into ReporteDia records. Auditoria lists every stay closed with a
 * special reason, with the operator of the collecting shift and who recorded the exception, and
 * tallies these closures by reason and by operator. Both methods use the same whole-day,
 * end-exclusive date window, and two static helpers turn reason codes into display text.
 */
using Microsoft.Data.Sqlite;
using Torrilia.Core.Data;

namespace Torrilia.Core.Services;

/// <summary>
/// Holds only the Database handle, and each report call opens and disposes its own connection, so
/// an instance keeps no state between calls.
/// </summary>
public class ReporteService
{
    private readonly Database _db;

    public ReporteService(Database db) { _db = db; }

    public (ReporteResumen, List<ReporteDia>) Generar(DateTime desde, DateTime hasta)
    {
        // Both dates are truncated to midnight and written in sortable ISO form, and the upper
        // bound is the day after hasta. Queries test >= d1 and < d2, so both end days are fully
        // included; when desde and hasta fall on the same day, the window is exactly that day. The
        // comparison is on text, so stored timestamps must use the same ISO layout to sort
        // correctly.
        string d1 = desde.Date.ToString("s");
        string d2 = hasta.Date.AddDays(1).ToString("s");

        // One connection serves all nine queries below and is disposed when the method returns.
        using var c = _db.Abrir();
        // Autos que entraron al lote.
        int entradas;
        using (var cmd = c.CreateCommand())
        {
            // Entries are dated by entrada rather than salida, and stays flagged extraviado are
            // not counted as entries.
            cmd.CommandText = "SELECT COUNT(*) FROM movimientos WHERE extraviado=0 AND entrada >= $d1 AND entrada < $d2;";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            entradas = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Cierres de estadía (por fecha de salida).
        int cobrados, extraviados, abandonados, anulados;
        decimal recCobro, recExtravio;
        using (var cmd = c.CreateCommand())
        {
            // Closures are dated by salida. A normal paid closure is extraviado=0 with no
            // motivo_cierre, and extraviado=1 rows are counted with their own amount. Any
            // motivo_cierre other than 'error' goes into the abandonados count, and 'error' rows
            // go into anulados.
            cmd.CommandText = @"SELECT
                    SUM(CASE WHEN extraviado=0 AND motivo_cierre IS NULL THEN 1 ELSE 0 END),
                    COALESCE(SUM(CASE WHEN extraviado=0 AND motivo_cierre IS NULL THEN monto ELSE 0 END),0),
                    SUM(CASE WHEN extraviado=1 THEN 1 ELSE 0 END),
                    COALESCE(SUM(CASE WHEN extraviado=1 THEN monto ELSE 0 END),0),
                    SUM(CASE WHEN motivo_cierre IS NOT NULL AND motivo_cierre <> 'error' THEN 1 ELSE 0 END),
                    SUM(CASE WHEN motivo_cierre = 'error' THEN 1 ELSE 0 END)
                FROM movimientos WHERE salida IS NOT NULL AND salida >= $d1 AND salida < $d2;";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            // An aggregate without GROUP BY always yields one row, so a single Read is enough. SUM
            // over no rows gives NULL, hence the IsDBNull guards on the counts; the amount columns
            // are wrapped in COALESCE and can be read directly.
            r.Read();
            cobrados = r.IsDBNull(0) ? 0 : r.GetInt32(0);
            recCobro = (decimal)r.GetDouble(1);
            extraviados = r.IsDBNull(2) ? 0 : r.GetInt32(2);
            recExtravio = (decimal)r.GetDouble(3);
            abandonados = r.IsDBNull(4) ? 0 : r.GetInt32(4);
            anulados = r.IsDBNull(5) ? 0 : r.GetInt32(5);
        }

        // Recaudación de pensiones por fecha de pago.
        int pagos; decimal recPension;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(monto),0) FROM pagos_pension WHERE fecha >= $d1 AND fecha < $d2;";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            r.Read();
            // COUNT never returns NULL and the sum is coalesced to 0, so an empty range yields 0
            // payments and 0 collected.
            pagos = r.GetInt32(0);
            recPension = (decimal)r.GetDouble(1);
        }

        // Ventas por fecha.
        int ventas; decimal recVentas;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(total),0) FROM ventas WHERE fecha >= $d1 AND fecha < $d2;";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            r.Read();
            // Same pattern as the pension query, with sales amounts taken from the total column
            // instead of monto.
            ventas = r.GetInt32(0);
            recVentas = (decimal)r.GetDouble(1);
        }

        // Recaudación de convenios por fecha de pago.
        int convPagos; decimal recConvenio;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(monto),0) FROM pagos_convenio WHERE fecha >= $d1 AND fecha < $d2;";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            r.Read();
            convPagos = r.GetInt32(0);
            recConvenio = (decimal)r.GetDouble(1);
        }

        // Arguments are positional, and abandonados and anulados go last, after the agreement
        // totals. Because several neighbouring arguments share a type, reordering them here would
        // still compile.
        var resumen = new ReporteResumen(desde.Date, hasta.Date,
            entradas, cobrados, recCobro, extraviados, recExtravio,
            pagos, recPension, ventas, recVentas, convPagos, recConvenio,
            abandonados, anulados);

        // Desglose por día: cobros/extravíos por salida; pensiones por
        // fecha de pago; ventas por fecha; convenios por fecha de pago.
        var porDia = new SortedDictionary<DateTime, ReporteDia>();
        // This first per-day pass creates entries only for days that have closures and fills the
        // closure count, the collected amount and the extravío amount. The three remaining amounts
        // start at 0 and are filled by the following queries.
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = @"SELECT date(salida) d,
                    SUM(CASE WHEN extraviado=0 AND motivo_cierre IS NULL THEN 1 ELSE 0 END),
                    COALESCE(SUM(CASE WHEN extraviado=0 AND motivo_cierre IS NULL THEN monto ELSE 0 END),0),
                    COALESCE(SUM(CASE WHEN extraviado=1 THEN monto ELSE 0 END),0)
                FROM movimientos WHERE salida IS NOT NULL AND salida >= $d1 AND salida < $d2
                GROUP BY date(salida);";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // date() reduces a timestamp to YYYY-MM-DD, so all four queries produce matching
                // keys, and Parse yields midnight of that day.
                var dia = DateTime.Parse(r.GetString(0));
                porDia[dia] = new ReporteDia(dia,
                    r.GetInt32(1), (decimal)r.GetDouble(2),
                    (decimal)r.GetDouble(3), 0m, 0m, 0m);
            }
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT date(fecha) d, COALESCE(SUM(monto),0) FROM pagos_pension WHERE fecha >= $d1 AND fecha < $d2 GROUP BY date(fecha);";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var dia = DateTime.Parse(r.GetString(0));
                var pen = (decimal)r.GetDouble(1);
                // ReporteDia is a record, so with copies the existing day and sets only Pensiones,
                // keeping what the closure pass stored. A day with pension payments but no
                // closures is created with zeros in the other fields.
                porDia[dia] = porDia.TryGetValue(dia, out var d)
                    ? d with { Pensiones = pen }
                    : new ReporteDia(dia, 0, 0, 0, pen, 0, 0);
            }
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT date(fecha) d, COALESCE(SUM(total),0) FROM ventas WHERE fecha >= $d1 AND fecha < $d2 GROUP BY date(fecha);";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var dia = DateTime.Parse(r.GetString(0));
                var ven = (decimal)r.GetDouble(1);
                // Same merge as for pensions: an existing day keeps its other amounts, and a
                // sales-only day is created with zeros elsewhere.
                porDia[dia] = porDia.TryGetValue(dia, out var d)
                    ? d with { Ventas = ven }
                    : new ReporteDia(dia, 0, 0, 0, 0, ven, 0);
            }
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT date(fecha) d, COALESCE(SUM(monto),0) FROM pagos_convenio WHERE fecha >= $d1 AND fecha < $d2 GROUP BY date(fecha);";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var dia = DateTime.Parse(r.GetString(0));
                var conv = (decimal)r.GetDouble(1);
                // Same merge again; the convenios pass runs last, so a day can be created here if
                // no earlier table had activity on it.
                porDia[dia] = porDia.TryGetValue(dia, out var d)
                    ? d with { Convenios = conv }
                    : new ReporteDia(dia, 0, 0, 0, 0, 0, conv);
            }
        }

        // SortedDictionary yields days in ascending order. Days with no activity in any of the
        // four tables are absent from the list rather than present with zeros.
        return (resumen, new List<ReporteDia>(porDia.Values));
    }

    /// <summary>Etiqueta legible de un motivo de cierre.</summary>
    public static string EtiquetaMotivo(string? motivo) => motivo switch
    {
        "fuga" => "Se fue sin pagar (fuga)",
        "cortesia" => "Cortesía / no se cobró",
        "extraviado" => "Se cobró como extraviado",
        "abandonado" => "Vehículo abandonado",
        "error" => "Prueba o error (anulado)",
        _ => motivo ?? "—",
    };

    /// <summary>Abreviatura de un motivo de cierre (columna compacta).</summary>
    public static string MotivoCorto(string? motivo) => motivo switch
    {
        "fuga" => "Fuga",
        "cortesia" => "Cortesía",
        "extraviado" => "Extraviado",
        "abandonado" => "Abandonado",
        "error" => "Anulado",
        _ => motivo ?? "—",
    };

    /// <summary>
    /// Arqueo de auditoría del rango: cada cierre especial realizado
    /// (fuga, cortesía, extravío, abandonado, error-pago) con su motivo,
    /// el operador que lo levantó y quién apuntó la excepción, más los
    /// mismos totales agrupados por motivo y — aparte — por operador.
    /// Es la vista del supervisor para detectar mal uso por persona.
    /// Ventana: salida dentro de [desde, hasta].
    /// </summary>
    public AuditoriaResumen Auditoria(DateTime desde, DateTime hasta)
    {
        // Same whole-day, end-exclusive window as in Generar.
        string d1 = desde.Date.ToString("s");
        string d2 = hasta.Date.AddDays(1).ToString("s");

        // (folio, entrada, salida, motivo, placa, operadorId, operador,
        //  operadorUsuario, aptNombre) — operador = el que cerró (turno de
        // cobro), aptNombre = quien apuntó la excepción.
        var filas = new List<(string Folio, DateTime Entrada, DateTime Salida,
            string Motivo, string? Placa, long? OperadorId, string? Operador,
            string? OperadorUsuario, string? AptNombre)>();

        // This connection is released once the rows are buffered in filas, and all grouping below
        // runs in memory.
        using (var c = _db.Abrir())
        using (var cmd = c.CreateCommand())
        {
            // The LEFT JOINs keep closures that have no collecting shift or no recorded closer;
            // these give NULLs that become '—' below. The WHERE on motivo_cierre guarantees column
            // 3 is non-null, so it is read without a check, and rows arrive ordered by salida.
            cmd.CommandText = @"SELECT m.folio, m.entrada, m.salida, m.motivo_cierre, m.placa,
                                       t.usuario_id, uo.nombre, uo.usuario, ua.nombre
                                FROM movimientos m
                                LEFT JOIN turnos t     ON t.id  = m.turno_cobro_id
                                LEFT JOIN usuarios uo  ON uo.id = t.usuario_id
                                LEFT JOIN usuarios ua  ON ua.id = m.cerrado_por
                                WHERE m.motivo_cierre IS NOT NULL
                                  AND m.salida >= $d1 AND m.salida < $d2
                                ORDER BY m.salida;";
            cmd.Parameters.AddWithValue("$d1", d1);
            cmd.Parameters.AddWithValue("$d2", d2);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                filas.Add((
                    r.GetString(0),
                    DateTime.Parse(r.GetString(1)),
                    DateTime.Parse(r.GetString(2)),
                    r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetInt64(5),
                    r.IsDBNull(6) ? null : r.GetString(6),
                    r.IsDBNull(7) ? null : r.GetString(7),
                    r.IsDBNull(8) ? null : r.GetString(8)));
            }
        }

        // Operadores con mismo nombre: se les añade el usuario para
        // distinguirlos en el reporte.
        var opAmbiguos = filas
            .Where(c => c.OperadorId.HasValue && !string.IsNullOrEmpty(c.Operador))
            .GroupBy(c => c.Operador!)
            .Where(g => g.Select(c => c.OperadorId!.Value).Distinct().Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();

        // A display name gets the username appended only if that name belongs to more than one
        // distinct OperadorId in this range and a username exists. For example, two operators
        // sharing a name with ids 3 and 7 each appear as name (username), while a name used by a
        // single id stays bare.
        var cierres = filas.Select(c => new CierreAuditoria(
            c.Folio, c.Entrada, c.Salida, c.Motivo,
            EtiquetaMotivo(c.Motivo), c.Placa,
            string.IsNullOrEmpty(c.Operador) ? "—"
                : (opAmbiguos.Contains(c.Operador!) && !string.IsNullOrEmpty(c.OperadorUsuario)
                    ? $"{c.Operador} ({c.OperadorUsuario})" : c.Operador!),
            string.IsNullOrEmpty(c.AptNombre) ? "—" : c.AptNombre!,
            c.OperadorId)).ToList();

        // Each tuple is (code, label, count), ordered by count descending and then by label, so
        // ties appear alphabetically.
        var porMotivo = cierres.GroupBy(c => c.Motivo)
            .Select(g => (g.Key, EtiquetaMotivo(g.Key), g.Count()))
            .OrderByDescending(x => x.Item3).ThenBy(x => x.Item2)
            .ToList();

        // Por operador: solo motivos especiales (se excluye el cobro
        // normal, que da ruido y ya lo cubre la caja). Misma persona
        // con nombre igual y distinto usuario se parte en dos filas.
        var porOperador = cierres
            .GroupBy(c => new { c.OperadorId, c.Motivo })
            .Select(g => (
                g.First().Operador, g.Key.Motivo,
                EtiquetaMotivo(g.Key.Motivo), g.Count()))
            .OrderBy(x => x.Operador).ThenByDescending(x => x.Item4)
            .ThenBy(x => x.Item3)
            .ToList();

        // In porOperador the grouping key is the operator id plus reason, not the display name.
        // Closures without a shift therefore share one '—' group per reason, and each group shows
        // the display name of its first closure. Those rows sort by name, then by count
        // descending, then by label. The total passed here is the number of listed closures.
        return new AuditoriaResumen(desde.Date, hasta.Date, cierres.Count,
            cierres, porMotivo, porOperador);
    }
}
