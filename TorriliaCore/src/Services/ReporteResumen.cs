using Microsoft.Data.Sqlite;
using Torrilia.Core.Data;

namespace Torrilia.Core.Services;

/// <summary>Resumen agregado de un rango de fechas.</summary>
public record ReporteResumen(
    DateTime Desde,
    DateTime Hasta,
    int Entradas,
    int BoletosCobrados,
    decimal TotalBoletos,
    int Extraviados,
    decimal TotalExtravio,
    int Pensiones,
    decimal TotalPensiones,
    int Ventas,
    decimal TotalVentas,
    int Convenios,
    decimal TotalConvenios,
    int CerradosSinCobro,
    int Anulados)
{
    /// <summary>Total general de ingresos del rango.</summary>
    public decimal TotalGeneral =>
        TotalBoletos + TotalExtravio + TotalPensiones + TotalVentas + TotalConvenios;
}

/// <summary>Ingreso de un día dentro de un reporte.</summary>
public record ReporteDia(
    DateTime Dia,
    int Cobros,
    decimal Boletos,
    decimal Extravio,
    decimal Pensiones,
    decimal Ventas,
    decimal Convenios)
{
    /// <summary>Total del día.</summary>
    public decimal Total => Boletos + Extravio + Pensiones + Ventas + Convenios;
}
