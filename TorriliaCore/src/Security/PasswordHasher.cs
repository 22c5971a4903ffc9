/*
 * Derives PBKDF2-SHA256 password hashes with a fresh random 16-byte salt, and checks a password by
 * re-deriving it with the salt and parameters taken from the stored string.
 */
using System.Security.Cryptography;

namespace Torrilia.Core.Security;

/// <summary>
/// Hash de contraseñas con PBKDF2-SHA256 (BCL, sin dependencias).
/// Formato: "pbkdf2$<iteraciones>$<saltB64>$<hashB64>".
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 120_000;

    public static string Hash(string contrasena)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var clave = Rfc2898DeriveBytes.Pbkdf2(contrasena, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(clave)}";
    }

    public static bool Verify(string contrasena, string almacenado)
    {
        var partes = almacenado.Split('$');
        if (partes.Length != 4 || partes[0] != "pbkdf2") return false;
        if (!int.TryParse(partes[1], out var iteraciones)) return false;

        // A wrong part count, a prefix other than pbkdf2 or a non-numeric iteration count returns
        // false, while invalid Base64 here throws instead.
        var salt = Convert.FromBase64String(partes[2]);
        var esperado = Convert.FromBase64String(partes[3]);
        // The iteration count and key length come from the stored string rather than the
        // constants, so hashes made with other settings still verify.
        var calculado = Rfc2898DeriveBytes.Pbkdf2(contrasena, salt, iteraciones, HashAlgorithmName.SHA256, esperado.Length);

        // The comparison takes the same time whatever the bytes contain.
        return CryptographicOperations.FixedTimeEquals(calculado, esperado);
    }
}
