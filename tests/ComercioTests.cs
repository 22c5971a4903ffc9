/*
 * Checks monthly passes, agreements, products and sales against a new database file for each test.
 * Passes are expected to be found by plate whatever the case, spaces or dashes. Agreement charges
 * accumulate until they are settled once. Products get internal codes and cannot be deleted once
 * sold. A sale checks stock across all its lines together and keeps each line's description and
 * price as they were when sold.
 */
using Torrilia.Core.Models;

namespace Torrilia.Tests;

public class ComercioTests : BaseTemporal
{
    [Fact]
    public void PensionPorPlacaYPago()
    {
        var hoy = DateTime.Today;
        var vigente = Ctx.Pensiones.Crear("Ana", " abc-123 ", null, 800m, hoy.AddDays(10));
        var vencida = Ctx.Pensiones.Crear("Luis", "XYZ 9", "555", 800m, hoy.AddDays(-5));
        Assert.Equal(vigente, Ctx.Pensiones.BuscarPorPlaca("Abc 123")!.Id);
        Assert.Null(Ctx.Pensiones.BuscarPorPlaca("  "));

        // A payment on a pass that is still current extends from its due date: today plus 10 days,
        // plus one month.
        Assert.Equal(hoy.AddDays(10).AddMonths(1), Ctx.Pensiones.RegistrarPago(vigente, 800m, null));
        // An overdue pass extends from today instead, so two months paid gives today plus 2
        // months.
        Assert.Equal(hoy.AddMonths(2), Ctx.Pensiones.RegistrarPago(vencida, 1600m, null, meses: 2));
        Assert.True(Ctx.Pensiones.PorId(vencida)!.AlCorriente);

        Ctx.Pensiones.SetActivo(vigente, false);
        // Once deactivated, the pass is no longer found by plate.
        Assert.Null(Ctx.Pensiones.BuscarPorPlaca("ABC123"));
    }

    [Fact]
    public void ConvenioCobraAcumulaYSeLiquidaUnaVez()
    {
        var turno = Ctx.Turnos.Abrir(AdminId, 0).Id;
        var conv = Ctx.Convenios.Crear("Caja Popular", TipoConvenio.Horas, 1, null);
        for (var i = 0; i < 2; i++)
        {
            var e = Ctx.Movimientos.CrearEntrada(turno);
            // Type Horas with value 1 on a 60 charge splits into 40 for the client and 20 for the
            // agreement.
            var (cliente, cubierto) = Ctx.Tarifas.RepartirConvenio(60m, Ctx.Convenios.PorId(conv)!.Tipo, 1);
            Assert.True(Ctx.Movimientos.RegistrarCobroConvenio(e.Id, cliente, cubierto, conv, turno));
        }
        // Two tickets with 20 covered each leave 2 tickets and 40 pending.
        Assert.Equal((2, 40m), Pendiente(conv));
        Assert.Equal(2, Ctx.Convenios.BoletosPendientes(conv).Count);

        var pago = Ctx.Convenios.Liquidar(conv, turno)!;
        Assert.Equal((2, 40m), (pago.Boletos, pago.Monto));
        // With nothing left pending, a second settlement returns null.
        Assert.Null(Ctx.Convenios.Liquidar(conv, turno));
        Assert.Equal((0, 0m), Pendiente(conv));
    }

    private (int, decimal) Pendiente(long conv)
    {
        var s = Ctx.Convenios.SaldoPendiente(conv);
        return (s.Boletos, s.Monto);
    }

    [Fact]
    public void ProductosConCodigoInterno()
    {
        var p = Ctx.Productos;
        Assert.Equal("TND00001", p.GenerarCodigoInterno());
        var agua = p.Crear("TND00041", "Agua", 15m, 8m, 10m, 2m);
        // The next code is one past TND00041, which is already in use, not a count of products.
        Assert.Equal("TND00042", p.GenerarCodigoInterno());
        var chicle = p.Crear("  ", "Chicle", 5m, 2m, 3m, 0m);
        // A blank code is stored as null.
        Assert.Null(p.PorId(chicle)!.Codigo);
        // Code lookups trim the input.
        Assert.Equal(agua, p.PorCodigo(" TND00041 ")!.Id);
        p.SetActivo(agua, false);
        Assert.Null(p.PorCodigo("TND00041"));

        p.Eliminar(chicle);
        Assert.Null(p.PorId(chicle));
        Ctx.Ventas.RegistrarVenta(Ctx.Turnos.Abrir(AdminId, 0).Id, new[] { new CarritoItem { ProductoId = agua, Descripcion = "Agua", PrecioUnit = 15m } });
        // Deleting the unsold product worked, but once agua appears on a sale, Eliminar throws.
        Assert.Throws<InvalidOperationException>(() => p.Eliminar(agua));
    }

    [Fact]
    public void VentaRevisaExistenciaYGuardaLasLineas()
    {
        var turno = Ctx.Turnos.Abrir(AdminId, 0).Id;
        var refresco = Ctx.Productos.Crear(null, "Refresco", 20m, 12m, 3m, 0m);
        CarritoItem Linea(decimal cantidad) => new() { ProductoId = refresco, Descripcion = "Refresco", Cantidad = cantidad, PrecioUnit = 20m };

        // 2 + 2 piden más de las 3 que hay, aunque cada línea sola cabría.
        Assert.Throws<InvalidOperationException>(() => Ctx.Ventas.RegistrarVenta(turno, new[] { Linea(2), Linea(2) }));
        // A zero quantity is refused as well, and neither failed sale changed the stock of 3.
        Assert.Throws<InvalidOperationException>(() => Ctx.Ventas.RegistrarVenta(turno, new[] { Linea(0) }));
        Assert.Equal(3m, Ctx.Productos.PorId(refresco)!.Existencia);

        // With negative stock allowed, the same 2 + 2 goes through. The line without ProductoId is
        // a free-text item.
        var v = Ctx.Ventas.RegistrarVenta(turno, new[] { Linea(2), Linea(2), new CarritoItem { Descripcion = "Propina", PrecioUnit = 5m } },
            AdminId, efectivoRecibido: 100m, permitirStockNegativo: true);
        // The total is 2×20 + 2×20 + 5 = 85, so 100 received gives 15 in change.
        Assert.Equal((85m, 15m), (v.Total, v.Cambio));
        // The stock of 3 minus the 4 sold gives −1.
        Assert.Equal(-1m, Ctx.Productos.PorId(refresco)!.Existencia);
        Assert.Equal((1, 85m), Ctx.Ventas.ResumenDeTurno(turno));

        Ctx.Productos.Actualizar(refresco, null, "Refresco 600", 25m, 12m, 0m, 0m);
        var lineas = Ctx.Ventas.ItemsDe(v.Id);
        Assert.Equal(3, lineas.Count);
        // Renaming and repricing the product afterwards leaves the stored line at Refresco, 20
        // each, 40 for 2.
        Assert.Equal(("Refresco", 20m, 40m), (lineas[0].Descripcion, lineas[0].PrecioUnit, lineas[0].Importe));
        Assert.Null(lineas[2].ProductoId);
    }
}
