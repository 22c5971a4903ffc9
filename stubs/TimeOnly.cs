// Stand-in for System.TimeOnly, which net48 lacks: a time of day kept as ticks since midnight.
using System.Globalization;

namespace System;

public readonly struct TimeOnly
{
    private readonly long _ticks;

    private TimeOnly(long ticks) => _ticks = ticks;

    public int Hour => new TimeSpan(_ticks).Hours;
    public int Minute => new TimeSpan(_ticks).Minutes;

    /// <summary>Only a time of day is accepted; a text that carries a date is refused.</summary>
    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out TimeOnly result)
    {
        result = default;
        if (!DateTime.TryParse(s, provider, style | DateTimeStyles.NoCurrentDateDefault, out var hora)
            || hora.Date != DateTime.MinValue) return false;
        result = new TimeOnly(hora.TimeOfDay.Ticks);
        return true;
    }

    public string ToString(string? format, IFormatProvider? provider) => new DateTime(_ticks).ToString(format ?? "t", provider);
}
