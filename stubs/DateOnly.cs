// Stand-in for System.DateOnly, which net48 lacks: a date kept as its day number from 0001-01-01.
using System.Globalization;

namespace System;

public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    private const int UltimoDia = 3652058; // 9999-12-31

    public int DayNumber { get; }

    private DateOnly(int dayNumber) => DayNumber = dayNumber;

    public static DateOnly FromDayNumber(int dayNumber) =>
        (uint)dayNumber > UltimoDia ? throw new ArgumentOutOfRangeException(nameof(dayNumber)) : new(dayNumber);

    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

    /// <summary>Only a date is accepted; a text that carries a time of day is refused.</summary>
    public static bool TryParse(string? s, IFormatProvider? provider, out DateOnly result)
    {
        result = default;
        if (!DateTime.TryParse(s, provider, DateTimeStyles.None, out var fecha) || fecha.TimeOfDay != TimeSpan.Zero) return false;
        result = FromDateTime(fecha);
        return true;
    }

    private DateTime Fecha => new(DayNumber * TimeSpan.TicksPerDay);

    /// <summary>
    /// An empty format reaches DateTime as general format and prints a time of day. System.DateOnly
    /// instead treats an empty format as "d" and throws FormatException for time specifiers.
    /// </summary>
    public string ToString(string? format, IFormatProvider? formatProvider) => Fecha.ToString(format ?? "d", formatProvider);
    public override string ToString() => ToString(null, null);

    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public bool Equals(DateOnly other) => DayNumber == other.DayNumber;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => DayNumber;

    public static bool operator ==(DateOnly a, DateOnly b) => a.DayNumber == b.DayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a.DayNumber != b.DayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;
}
