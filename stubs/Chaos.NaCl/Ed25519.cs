// Replacement for Chaos.NaCl's Ed25519 (not served by NuGet): hands the verification on to
// BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Chaos.NaCl
{
    public static class Ed25519
    {
        /// <summary>True when signature is a valid Ed25519 signature of message under publicKey.</summary>
        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
    }
}
