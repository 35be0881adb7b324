/*
 * Stand-in, compiled off Windows only, for the Windows Runtime's AES-GCM in
 * Windows.Security.Cryptography.Core: the members PhoneSession.Decrypt calls. The work is handed
 * on to BouncyCastle's GCM mode; a wrong key, tag or associated data throws, as on Windows.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography.Core
{
    public static class SymmetricAlgorithmNames
    {
        public static string AesGcm => "AES_GCM";
    }

    public sealed class CryptographicKey
    {
        internal byte[] Secret;
    }

    public sealed class SymmetricKeyAlgorithmProvider
    {
        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only AES-GCM opens in this stub; Windows also opens the other symmetric algorithm
            // names, such as AES-CBC.
            if (algorithm != SymmetricAlgorithmNames.AesGcm) throw new System.ArgumentException(algorithm);
            return new SymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer keyMaterial) => new CryptographicKey { Secret = keyMaterial.ToArray() };
    }

    public static class CryptographicEngine
    {
        public static IBuffer DecryptAndAuthenticate(CryptographicKey key, IBuffer data, IBuffer nonce, IBuffer authenticationTag, IBuffer authenticatedData)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            byte[] tag = authenticationTag.ToArray();
            cipher.Init(false, new AeadParameters(new KeyParameter(key.Secret), tag.Length * 8, nonce.ToArray(), authenticatedData.ToArray()));
            byte[] input = data.ToArray(), sealedData = new byte[input.Length + tag.Length];
            input.CopyTo(sealedData, 0);
            tag.CopyTo(sealedData, input.Length);
            byte[] plain = new byte[cipher.GetOutputSize(sealedData.Length)];
            int length = cipher.ProcessBytes(sealedData, 0, sealedData.Length, plain, 0);
            length += cipher.DoFinal(plain, length);
            return plain.AsBuffer(0, length);
        }
    }
}
