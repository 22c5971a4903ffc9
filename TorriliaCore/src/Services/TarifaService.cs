using Microsoft.Data.Sqlite;
using Torrilia.Core.Data;
using Torrilia.Core.Models;

namespace Torrilia.Core.Services;

/// <summary>
/// Calcula el monto a cobrar al salir. Cobra por hora cerrada: al tiempo se le descuentan los
/// minutos de gracia configurados y se redondea hacia arriba a horas completas.
/// Mínimo: una hora.
/// </summary>
public class TarifaService
{
    private readonly Database _db;
    private readonly ConfigStore _config;

    public TarifaService(Database db, ConfigStore config)
    {
        _db = db;
        _config = config;
    }

    public Cobro Calcular(DateTime entrada, DateTime salida)
    {
        var estancia = salida - entrada;
        // A clock running backwards would give a negative stay; it is clamped so the minimum-hour
        // rule still applies.
        if (estancia < TimeSpan.Zero) estancia = TimeSpan.Zero;

        var graciaMin = _config.GetInt("minutos_gracia", 0);
        var minutosCobrables = estancia.TotalMinutes - graciaMin;
        // Any started hour counts: 61 billable minutes give 2 hours. With 15 minutes of grace, a
        // 75-minute stay bills 60 minutes, so 1 hour.
        var horas = (int)Math.Ceiling(minutosCobrables / 60d);
        // Stays inside the grace period, or with a negative count, are still charged one hour.
        if (horas < 1) horas = 1;

        // The price is fixed by the exit time only, so a stay that ends inside an event is charged
        // the event price for every hour.
        var (precio, evento) = PrecioHoraVigente(salida);
        var total = horas * precio;

        return new Cobro(estancia, horas, precio, total, evento);
    }

    /// <summary>Tarifa única por pérdida de boleto.</summary>
    public decimal TarifaExtravio() => _config.GetDecimal("tarifa_extravio", 100);

    /// <summary>Precio normal por hora (base para convenios por horas incluidas).</summary>
    public decimal TarifaNormalPorHora() => _config.GetDecimal("precio_hora", 20);

    /// <summary>
    /// Reparte el total de una estancia entre empresa (convenio) y cliente según las reglas.
    /// Devuelve (montoCliente, montoConvenio). Nunca negativo; el convenio cubre máximo el total.
    /// </summary>
    public (decimal cliente, decimal convenio) RepartirConvenio(
        decimal total, TipoConvenio tipo, decimal valor)
    {
        if (total < 0) total = 0;
        if (valor < 0) valor = 0;

        // Hours are priced at the normal rate even during an event. The flat fee leaves the
        // customer paying the fee: with a total of 80 and a value of 30, the agreement covers 50.
        var bruto = tipo switch
        {
            TipoConvenio.Horas => valor * TarifaNormalPorHora(),
            TipoConvenio.Porcentaje => total * (Math.Min(valor, 100m) / 100m),
            TipoConvenio.Monto => valor,
            TipoConvenio.TarifaPlana => total - Math.Min(total, valor),
            _ => 0m,
        };

        var convenio = Math.Round(bruto, 2, MidpointRounding.AwayFromZero);
        if (convenio < 0) convenio = 0;
        // The clamp keeps the customer share from going below zero, for example when the covered
        // hours cost more than the stay.
        if (convenio > total) convenio = total;
        return (total - convenio, convenio);
    }

    /// <summary>Precio de la hora vigente (info) y nombre del evento si aplica.</summary>
    public (decimal precio, string? evento) PrecioVigente(DateTime momento)
        => PrecioHoraVigente(momento);

    private (decimal precio, string? evento) PrecioHoraVigente(DateTime momento)
    {
        using var conn = _db.Abrir();
        using var cmd = conn.CreateCommand();
        // Dates are compared as text, which works only because both sides use the sortable "s"
        // form. Where events overlap, the highest price wins.
        cmd.CommandText = """
            SELECT nombre, precio_hora FROM tarifas_evento
                            WHERE activo = 1 AND desde <= $m AND hasta >= $m
                            ORDER BY precio_hora DESC LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$m", momento.ToString("s"));
        using var r = cmd.ExecuteReader();
        if (r.Read()) return ((decimal)r.GetDouble(1), r.GetString(0));

        return (_config.GetDecimal("precio_hora", 20), null);
    }
}
