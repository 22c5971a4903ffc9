/*
 * Tests reporting over one day, the audit of tickets closed without charge, database backup and
 * restore, and import of .nerd history files. Each test runs on a fresh context from BaseTemporal,
 * opening shifts with zero starting cash.
 */
using Torrilia.Core.Models;

namespace Torrilia.Tests;

public class ReportesTests : BaseTemporal
{
    [Fact]
    public void ResumenYDiasDelRango()
    {
        var turno = Ctx.Turnos.Abrir(AdminId, 0).Id;
        var m = Ctx.Movimientos;
        // Four entries are created: one charged 40, one closed as "fuga", one as "error", one left
        // on the floor; a lost-ticket charge, a pension payment and a sale follow.
        m.RegistrarCobro(m.CrearEntrada(turno).Id, 40m, turno);
        m.RegistrarExtravio(turno, 100m);
        m.CerrarConMotivo(m.CrearEntrada(turno).Id, "fuga", AdminId, turno);
        m.CerrarConMotivo(m.CrearEntrada(turno).Id, "error", AdminId, turno);
        m.CrearEntrada(turno);
        Ctx.Pensiones.RegistrarPago(Ctx.Pensiones.Crear("Ana", "A1", null, 800m, DateTime.Today), 800m, turno);
        Ctx.Ventas.RegistrarVenta(turno, new[] { new CarritoItem { Descripcion = "Agua", PrecioUnit = 15m } });

        var (r, dias) = Ctx.Reportes.Generar(DateTime.Today, DateTime.Today);
        Assert.Equal((4, 1, 40m), (r.Entradas, r.BoletosCobrados, r.TotalBoletos));
        Assert.Equal((1, 100m, 1, 1), (r.Extraviados, r.TotalExtravio, r.CerradosSinCobro, r.Anulados));
        Assert.Equal((1, 800m, 1, 15m), (r.Pensiones, r.TotalPensiones, r.Ventas, r.TotalVentas));
        // 40 + 100 + 800 + 15 = 955; the lost-ticket charge does not add an entry.
        Assert.Equal(955m, r.TotalGeneral);
        var dia = Assert.Single(dias);
        // The day row counts one ticket charge yet totals all 955.
        Assert.Equal((DateTime.Today, 1, 955m), (dia.Dia, dia.Cobros, dia.Total));

        // A day with no activity gives a zero total and no day rows.
        var (ayer, sinDias) = Ctx.Reportes.Generar(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));
        Assert.Equal(0m, ayer.TotalGeneral);
        Assert.Empty(sinDias);
    }

    [Fact]
    public void AuditoriaDeCierresSinCobro()
    {
        var ana = Ctx.Usuarios.Crear("Ana", "ana", "x", Rol.Operador);
        var t1 = Ctx.Turnos.Abrir(ana, 0).Id;
        var t2 = Ctx.Turnos.Abrir(AdminId, 0).Id;
        var m = Ctx.Movimientos;
        m.CerrarConMotivo(m.CrearEntrada(t1, vehiculo: new DatosVehiculo { Placa = "ABC1" }).Id, "fuga", AdminId, t1);
        m.CerrarConMotivo(m.CrearEntrada(t1).Id, "fuga", AdminId, t1);
        m.CerrarConMotivo(m.CrearEntrada(t2).Id, "cortesia", AdminId, t2);
        // This charged entry is not part of the audit, so only 3 closures are counted.
        m.RegistrarCobro(m.CrearEntrada(t2).Id, 20m, t2);

        var a = Ctx.Reportes.Auditoria(DateTime.Today, DateTime.Today);
        Assert.Equal(3, a.Total);
        var primero = a.Cierres[0];
        // The operator is the shift owner, while Autorizo is the user who closed the ticket.
        Assert.Equal(("ABC1", "Ana", "Administrador", "Se fue sin pagar (fuga)"), (primero.Placa, primero.Operador, primero.Autorizo, primero.MotivoEtiqueta));
        Assert.Equal(new[] { ("fuga", "Se fue sin pagar (fuga)", 2), ("cortesia", "Cortesía / no se cobró", 1) }, a.PorMotivo);
        Assert.Equal(new[] { ("Administrador", "cortesia", 1), ("Ana", "fuga", 2) },
            a.PorOperadorMotivo.Select(x => (x.Operador, x.Codigo, x.Cantidad)));
        // "error" closures have the short label "Anulado", matching the Anulados count in the
        // summary.
        Assert.Equal("Anulado", Torrilia.Core.Services.ReporteService.MotivoCorto("error"));
    }

    [Fact]
    public void RespaldoYRestauracion()
    {
        // The backup goes into a "copias" subfolder that the test does not create.
        var respaldo = Path.Combine(Dir, "copias", Ctx.Respaldos.NombreSugerido());
        var turno = Ctx.Turnos.Abrir(AdminId, 0).Id;
        Ctx.Movimientos.CrearEntrada(turno);
        Ctx.Respaldos.Respaldar(respaldo);
        Assert.True(Ctx.Respaldos.EsRespaldoValido(respaldo));

        Ctx.Movimientos.CrearEntrada(turno);
        Assert.Equal(2, Ctx.Movimientos.ContarEnPiso());
        // Restoring returns the database to the backed-up state, dropping the second entry.
        Ctx.Respaldos.Restaurar(respaldo);
        Assert.Equal(1, Ctx.Movimientos.ContarEnPiso());

        var falso = Path.Combine(Dir, "notas.db");
        File.WriteAllText(falso, "no soy una base");
        Assert.False(Ctx.Respaldos.EsRespaldoValido(falso));
        // A file that is not a database fails validation, restoring it throws, and the current
        // data stays untouched.
        Assert.Throws<InvalidOperationException>(() => Ctx.Respaldos.Restaurar(falso));
        Assert.Equal(1, Ctx.Movimientos.ContarEnPiso());
    }

    [Fact]
    public void ImportaHistoriaNerd()
    {
        var carpeta = Path.Combine(Dir, "nerd");
        Directory.CreateDirectory(carpeta);
        File.WriteAllLines(Path.Combine(carpeta, "2023-05-01.nerd"), new[]
        {
            "\uFEFF2023-05-01 08:15",            // entrada sin folio
            "120.00 004512 2023-05-01 09:00",   // monto y folio
            "123456 2023-05-01 10:00",          // folio (6+ dígitos)
            "45.5 2023-05-01 11:00:30",         // solo monto
            "123456 2023-05-01 12:00",          // folio repetido
            "",
            "basura",
            "abc 2023-05-01 13:00",
            "1 2 3 2023-05-01 14:00",
        });
        // A file whose name is not a date.
        File.WriteAllText(Path.Combine(carpeta, "notas.nerd"), "2023-05-01 08:00");

        var r = Ctx.Importador.Importar(carpeta);
        Assert.Equal(new Torrilia.Core.Data.NerdImporter.Resultado(3, 2, 3, 1), r);
        var m = Ctx.Movimientos;
        // An entry without a folio gets one built from the file date and a sequence number, and
        // has no exit.
        Assert.Null(m.PorFolio("20230501-000001")!.Salida);
        Assert.Equal(120m, m.PorFolio("004512")!.Monto);
        Assert.Equal(45.5m, m.PorFolio("20230501-000002")!.Monto);
        // A folio seen twice gets a "-1" suffix on the second entry.
        Assert.Equal(new DateTime(2023, 5, 1, 12, 0, 0), m.PorFolio("123456-1")!.Entrada);
    }
}
