/*
 * Exercises shifts, parking tickets and their payment, lost tickets, closing a ticket with a
 * reason, hourly pricing and agreement splits, each test on a new database file from BaseTemporal.
 * Several tests repeat an operation on a record that is already closed or paid. They expect the
 * repeat to return false or to leave the stored values as they were.
 */
using Torrilia.Core.Models;

namespace Torrilia.Tests;

public class CajaTests : BaseTemporal
{
    /// <summary>
    /// Reads the counted cash straight from the turnos table. Microsoft.Data.Sqlite returns a REAL
    /// column as double, hence the cast and the 820d comparison below.
    /// </summary>
    private double EfectivoContado(long turnoId)
    {
        using var c = Ctx.Db.Abrir();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT efectivo_contado FROM turnos WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", turnoId);
        return (double)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void TurnoSeAbreYCierraUnaVez()
    {
        var t = Ctx.Turnos.Abrir(AdminId, 500m);
        Assert.Equal(500m, t.FondoInicial);
        Assert.Equal(t.Id, Ctx.Turnos.AbiertoDe(AdminId)!.Id);
        Ctx.Turnos.Cerrar(t.Id, 820m);
        // A second close of the same shift is expected to change nothing, so the counted cash
        // stays 820, not 1.
        Ctx.Turnos.Cerrar(t.Id, 1m);
        Assert.Null(Ctx.Turnos.AbiertoDe(AdminId));
        Assert.Equal(820d, EfectivoContado(t.Id));
    }

    [Fact]
    public void BoletoEntraYSeCobraUnaVez()
    {
        var turno = Ctx.Turnos.Abrir(AdminId, 0).Id;
        // A blank plate is expected to be stored as null and the brand trimmed.
        var e = Ctx.Movimientos.CrearEntrada(turno, vehiculo: new DatosVehiculo { Placa = "  ", Marca = " Nissan " });
        Assert.Equal(e.Id.ToString(), e.Folio);
        Assert.Equal(1, Ctx.Movimientos.ContarEnPiso());

        // Leading zeros on the folio are expected to still find the ticket.
        var leido = Ctx.Movimientos.PorFolio("0000" + e.Folio)!;
        Assert.Equal(e.Id, leido.Id);
        Assert.Null(leido.Placa);
        Assert.Equal("Nissan", leido.Marca);

        Assert.True(Ctx.Movimientos.RegistrarCobro(e.Id, 40m, turno));
        // The second charge returns false and the stored amount stays 40.
        Assert.False(Ctx.Movimientos.RegistrarCobro(e.Id, 99m, turno));
        Assert.Equal(40m, Ctx.Movimientos.PorFolio(e.Folio)!.Monto);
        Assert.Empty(Ctx.Movimientos.EnPiso());
    }

    [Fact]
    public void ExtravioCierreConMotivoYReimpresion()
    {
        var turno = Ctx.Turnos.Abrir(AdminId, 0).Id;
        var x = Ctx.Movimientos.RegistrarExtravio(turno, 100m);
        var leido = Ctx.Movimientos.PorFolio(x.Folio)!;
        Assert.True(leido.Extraviado);
        Assert.Equal(100m, leido.Monto);

        var e = Ctx.Movimientos.CrearEntrada(turno);
        // Each call raises the reprint count and returns it: 1, then 2.
        Assert.Equal(1, Ctx.Movimientos.ContarReimpresion(e.Id));
        Assert.Equal(2, Ctx.Movimientos.ContarReimpresion(e.Id));
        Assert.True(Ctx.Movimientos.CerrarConMotivo(e.Id, "fuga", AdminId, turno));
        // A closed ticket cannot be closed again; the first reason, user and zero amount remain.
        Assert.False(Ctx.Movimientos.CerrarConMotivo(e.Id, "error", AdminId, turno));
        var cerrado = Ctx.Movimientos.PorFolio(e.Folio)!;
        Assert.Equal(("fuga", AdminId, 0m), (cerrado.MotivoCierre, cerrado.CerradoPor, cerrado.Monto));
        // Un folio que no existe, ni con ceros.
        Assert.Null(Ctx.Movimientos.PorFolio("000"));
    }

    [Fact]
    public void PrecioPorHorasConGraciaYMinimo()
    {
        var t0 = new DateTime(2024, 3, 1, 8, 0, 0);
        // Gracia de 10 min y $20 la hora (valores sembrados).
        Assert.Equal((1, 20m), Horas(t0, t0.AddMinutes(5)));
        // With 10 minutes of grace, 70 minutes is one hour plus grace, so 1 hour and $20. At 71
        // minutes the grace is exceeded and 2 hours, $40, are charged.
        Assert.Equal((1, 20m), Horas(t0, t0.AddMinutes(70)));
        Assert.Equal((2, 40m), Horas(t0, t0.AddMinutes(71)));
        // An exit before the entry still charges the one-hour minimum.
        Assert.Equal((1, 20m), Horas(t0, t0.AddMinutes(-30)));
        Ctx.Config.Set("tarifa_extravio", "150.5");
        Assert.Equal(150.5m, Ctx.Tarifas.TarifaExtravio());
    }

    private (int, decimal) Horas(DateTime entrada, DateTime salida)
    {
        var c = Ctx.Tarifas.Calcular(entrada, salida);
        return (c.HorasCobradas, c.Total);
    }

    [Fact]
    public void TarifaDeEventoQueCubreLaSalida()
    {
        var dia = new DateTime(2024, 3, 1);
        Ctx.Eventos.Crear("Concierto", dia.AddHours(18), dia.AddHours(23), 30m);
        var id = Ctx.Eventos.Crear("Final", dia.AddHours(20), dia.AddHours(22), 50m);
        // Both events cover the 21:00 exit, and the test expects Final: 2 hours × $50 = $100.
        var c = Ctx.Tarifas.Calcular(dia.AddHours(19), dia.AddHours(21));
        Assert.Equal((50m, "Final", 100m), (c.PrecioHora, c.Evento, c.Total));
        Ctx.Eventos.SetActivo(id, false);
        // With Final inactive, Concierto, which also covers the exit, applies.
        Assert.Equal("Concierto", Ctx.Tarifas.Calcular(dia.AddHours(19), dia.AddHours(21)).Evento);
        // An exit on the next day falls outside both events, so no event rate applies.
        Assert.False(Ctx.Tarifas.Calcular(dia.AddHours(19), dia.AddDays(1)).EsEvento);
    }

    [Theory]
    [InlineData(TipoConvenio.Horas, 1, 60, 20)]
    [InlineData(TipoConvenio.Horas, 5, 0, 80)]
    [InlineData(TipoConvenio.Porcentaje, 25, 60, 20)]
    [InlineData(TipoConvenio.Porcentaje, 150, 0, 80)]
    [InlineData(TipoConvenio.Monto, 30, 50, 30)]
    [InlineData(TipoConvenio.Monto, -5, 80, 0)]
    [InlineData(TipoConvenio.TarifaPlana, 30, 30, 50)]
    [InlineData(TipoConvenio.TarifaPlana, 100, 80, 0)]
    public void RepartoDelConvenio(TipoConvenio tipo, int valor, int cliente, int convenio)
    {
        // Each row splits an 80 charge into what the client pays and what the agreement covers.
        // One hour covers 20; 25% covers 20; 150% is capped at 80. A fixed 30 covers 30, while a
        // negative amount covers nothing. A flat rate of 30 leaves 50 to the agreement, and a flat
        // rate of 100 leaves it 0.
        Assert.Equal(((decimal)cliente, (decimal)convenio), Ctx.Tarifas.RepartirConvenio(80m, tipo, valor));
    }
}
