/*
 * Converts a license to and from a 78-byte blob of payload plus Ed25519 signature in Base64URL;
 * BuildPayload and Encode produce it, TrySplit checks length and version, and FromPayload decodes
 * the payload once verified.
 */
using System.Buffers.Binary;

namespace Valsarix.Licensing;

/// <summary>
/// Token de licencia v1: 14 bytes de payload + 64 de firma Ed25519, en Base64URL (sin '=').
/// Payload = [version:1][plan:1][vigencia:4 LE dias desde epoch; 0=vitalicia][fingerprint:8].
/// </summary>
public sealed class LicenseToken
{
    public const byte VersionActual = 1;
    public const int PayloadLen = 14;
    public const int FirmaLen = 64;

    public LicensePlan Plan { get; set; } = LicensePlan.Vitalicia;
    public DateOnly? Vigencia { get; set; }
    public byte[] Fingerprint { get; set; } = new byte[8];

    public byte[] BuildPayload()
    {
        var p = new byte[PayloadLen];
        p[0] = VersionActual;
        p[1] = Plan switch { LicensePlan.Vitalicia => (byte)1, LicensePlan.Suscripcion => (byte)2, _ => (byte)0 };
        // DayNumber counts days from 0001-01-01, so only that date maps to 0, leaving 0 free to
        // mean no expiry.
        var dias = Vigencia is { } v ? (uint)v.DayNumber : 0u;
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(2, 4), dias);
        Array.Copy(Fingerprint, 0, p, 6, 8);
        return p;
    }

    public static LicenseToken FromPayload(byte[] payload)
    {
        var dias = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(2, 4));
        return new LicenseToken
        {
            Plan = payload[1] switch { 1 => LicensePlan.Vitalicia, 2 => LicensePlan.Suscripcion, _ => LicensePlan.Trial },
            Vigencia = dias == 0 ? null : DateOnly.FromDayNumber((int)dias),
            Fingerprint = payload[6..PayloadLen]
        };
    }

    public string Encode(byte[] firma)
    {
        var todo = new byte[PayloadLen + FirmaLen];
        BuildPayload().CopyTo(todo, 0);
        firma.CopyTo(todo, PayloadLen);
        // 78 bytes are 26 three-byte groups, so the text is 104 characters with no padding to
        // trim.
        return Base64UrlEncode(todo);
    }

    public static bool TrySplit(string texto, out byte[] payload, out byte[] firma)
    {
        payload = Array.Empty<byte>();
        firma = Array.Empty<byte>();
        try
        {
            var raw = Base64UrlDecode(texto.Trim());
            if (raw.Length != PayloadLen + FirmaLen || raw[0] != VersionActual) return false;
            payload = raw[..PayloadLen];
            firma = raw[PayloadLen..];
            return true;
        }
        catch { return false; }
    }

    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Base64UrlDecode(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 is invalid Base64 and is left alone, so FromBase64String throws and
        // TrySplit reports false.
        switch (b.Length % 4) { case 2: b += "=="; break; case 3: b += "="; break; }
        return Convert.FromBase64String(b);
    }
}
