/*
 * Wraps BouncyCastle Ed25519 for key generation, signing and verification; keys travel as raw
 * encoded byte arrays, so a pair from GenerarLlaves feeds Firmar and Verificar directly.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Valsarix.Licensing;

/// <summary>Firma y verificación Ed25519.</summary>
public static class Crypto
{
    public static (byte[] Privada, byte[] Publica) GenerarLlaves()
    {
        var privada = new Ed25519PrivateKeyParameters(new SecureRandom());
        var publica = privada.GeneratePublicKey();
        return (privada.GetEncoded(), publica.GetEncoded());
    }

    public static byte[] Firmar(byte[] privada, byte[] mensaje)
    {
        var signer = new Ed25519Signer();
        // The 0 is the offset into privada at which the encoded key starts.
        signer.Init(true, new Ed25519PrivateKeyParameters(privada, 0));
        signer.BlockUpdate(mensaje, 0, mensaje.Length);
        return signer.GenerateSignature();
    }

    public static bool Verificar(byte[] publica, byte[] mensaje, byte[] firma)
    {
        // Any exception in this block yields false, so callers see malformed keys or input the
        // same as a bad signature.
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publica, 0));
            signer.BlockUpdate(mensaje, 0, mensaje.Length);
            return signer.VerifySignature(firma);
        }
        catch { return false; }
    }
}
