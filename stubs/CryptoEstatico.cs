// Stand-ins for the static HMACSHA256.HashData and Rfc2898DeriveBytes.Pbkdf2 that net48 lacks,
// done with the instance classes net48 has.
namespace System.Security.Cryptography;

public static class CryptoEstatico
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derivador = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return derivador.GetBytes(outputLength);
        }
    }
}
