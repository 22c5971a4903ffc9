using System.Globalization;

namespace Torrilia.Core.Services;

/// <summary>
/// Horario de atención del estacionamiento. Se guarda como una configuración
/// por día de la semana: horario_0 (domingo) … horario_6 (sábado), con el valor
/// "HH:mm-HH:mm". El valor "cerrado" marca un día sin atención.
/// </summary>
public static class Horario
{
    public const string Cerrado = "cerrado";

    /// <summary>Clave de configuración para un día de la semana.</summary>
    public static string ClaveDia(DayOfWeek d) => "horario_" + (int)d;

    /// <summary>Combina dos horas en el formato almacenado.</summary>
    public static string Combinar(TimeOnly abre, TimeOnly cierra) =>
        abre.ToString("HH\\:mm", CultureInfo.InvariantCulture) + "-" +
        cierra.ToString("HH\\:mm", CultureInfo.InvariantCulture);

    /// <summary>Texto legible de un día a partir de su valor almacenado.</summary>
    public static (string? texto, string? apertura) Formatear(string? valorDia)
    {
        // Surrounding spaces are ignored; null, empty or blank values yield (null, null).
        valorDia = valorDia?.Trim();
        if (string.IsNullOrEmpty(valorDia))
            return (null, null);

        if (valorDia.Equals(Cerrado, StringComparison.OrdinalIgnoreCase))
            return ("Cerrado hoy", null);

        var partes = valorDia.Split('-');
        // A value that does not split into exactly two valid times, such as "8:00" alone, yields
        // (null, null) instead of throwing.
        if (partes.Length != 2
            || !TimeOnly.TryParse(partes[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var abre)
            || !TimeOnly.TryParse(partes[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var cierra))
            return (null, null);

        // For "09:00-21:30" this gives ("9:00 a.m. a 9:30 p.m.", "9:30 p.m.").
        return ($"{Doce(abre)} a {Doce(cierra)}", Doce(cierra));
    }

    /// <summary>Hora en formato de 12 horas con a.m./p.m.</summary>
    private static string Doce(TimeOnly t)
    {
        // Hours 0 and 12 both show as 12: 00:15 becomes "12:15 a.m." and 12:15 becomes "12:15
        // p.m.".
        int h = t.Hour % 12;
        if (h == 0) h = 12;
        string pm = t.Hour < 12 ? "a.m." : "p.m.";
        return $"{h}:{t.Minute:00} {pm}";
    }
}
