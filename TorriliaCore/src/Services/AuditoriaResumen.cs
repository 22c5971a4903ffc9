/*
 * Immutable records hold an audit summary: a date range, a total, one record per closure, and
 * counts grouped by reason and by operator plus reason.
 */
namespace Torrilia.Core.Services;

/// <summary>
/// Placa, Operador, Autorizo and OperadorId are nullable, so consumers must handle entries without
/// them.
/// </summary>
public record CierreAuditoria(
    string Folio, DateTime Entrada, DateTime Cierre,
    string Motivo, string MotivoEtiqueta,
    string? Placa, string? Operador, string? Autorizo,
    long? OperadorId);

public record AuditoriaResumen(
    DateTime Desde, DateTime Hasta, int Total,
    IReadOnlyList<CierreAuditoria> Cierres,
    IReadOnlyList<(string Codigo, string Etiqueta, int Cantidad)> PorMotivo,
    IReadOnlyList<(string Operador, string Codigo, string Etiqueta, int Cantidad)> PorOperadorMotivo);
