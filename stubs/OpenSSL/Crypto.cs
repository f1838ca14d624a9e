// Stand-in for the OpenSSL.NET wrapper (namespace OpenSSL.Crypto): only the members that this
// project calls. RSA and digests hand on to .NET; DH parameters go to the machine's libcrypto.so.3.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using OpenSSL.Core;

namespace OpenSSL.Crypto
{
    /// <summary>A key pair usable for certificates and signatures.</summary>
    public class CryptoKey
    {
        internal readonly System.Security.Cryptography.RSA Key;

        public CryptoKey(RSA rsa)
        {
            Key = rsa.Key;
        }
    }

    public class RSA
    {
        internal System.Security.Cryptography.RSA Key;

        /// <summary>Reads a PEM private key, encrypted with the password that the handler gives.</summary>
        public static RSA FromPrivateKey(BIO bio, PasswordHandler handler, object arg)
        {
            string pem = System.Text.Encoding.ASCII.GetString(bio.ReadAll());
            RSA rsa = new RSA { Key = System.Security.Cryptography.RSA.Create() };
            rsa.Key.ImportFromEncryptedPem(pem, handler(false, arg));
            return rsa;
        }

        /// <summary>Generates a new key pair; .NET only offers the public exponent 65537.</summary>
        public void GenerateKeys(int bits, int exponent, object callback, object arg)
        {
            if (exponent != 65537)
                throw new NotSupportedException("Only the public exponent 65537 is supported");
            Key = System.Security.Cryptography.RSA.Create(bits);
        }
    }

    public class MessageDigest
    {
        internal readonly HashAlgorithmName Name;

        private MessageDigest(HashAlgorithmName name)
        {
            Name = name;
        }

        public static MessageDigest SHA256 { get { return new MessageDigest(HashAlgorithmName.SHA256); } }
    }

    /// <summary>Diffie-Hellman parameters, held by libcrypto.</summary>
    public unsafe class DH : IDisposable
    {
        private const string Lib = "libcrypto.so.3";
        [DllImport(Lib)] private static extern IntPtr DH_new();
        [DllImport(Lib)] private static extern void DH_free(IntPtr dh);
        [DllImport(Lib)] private static extern int DH_generate_parameters_ex(IntPtr dh, int primeLen, int generator, IntPtr cb);
        [DllImport(Lib)] private static extern int DH_generate_key(IntPtr dh);
        [DllImport(Lib)] private static extern int i2d_DHparams(IntPtr dh, byte** pp);
        [DllImport(Lib)] private static extern IntPtr d2i_DHparams(IntPtr a, byte** pp, nint length);

        private IntPtr handle;

        private DH(IntPtr h)
        {
            if (h == IntPtr.Zero)
                throw new CryptographicException("No DH parameters");
            handle = h;
        }

        /// <summary>Generates parameters with a prime of primeLen bits and the given generator.</summary>
        public DH(int primeLen, int generator) : this(DH_new())
        {
            if (DH_generate_parameters_ex(handle, primeLen, generator, IntPtr.Zero) != 1)
                throw new CryptographicException("DH parameter generation failed");
        }

        /// <summary>Reads PEM "DH PARAMETERS".</summary>
        public static DH FromParametersPEM(BIO bio)
        {
            string pem = System.Text.Encoding.ASCII.GetString(bio.ReadAll());
            PemFields f = PemEncoding.Find(pem);
            byte[] der = Convert.FromBase64String(pem[f.Base64Data]);
            fixed (byte* p = der)
            {
                byte* q = p;
                return new DH(d2i_DHparams(IntPtr.Zero, &q, der.Length));
            }
        }

        public void GenerateKeys()
        {
            if (DH_generate_key(handle) != 1)
                throw new CryptographicException("DH key generation failed");
        }

        public void WriteParametersPEM(BIO bio)
        {
            byte[] der = new byte[i2d_DHparams(handle, null)];
            fixed (byte* p = der)
            {
                byte* q = p;
                i2d_DHparams(handle, &q);
            }
            bio.Write(System.Text.Encoding.ASCII.GetBytes(PemEncoding.WriteString("DH PARAMETERS", der) + "\n"));
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
                DH_free(handle);
            handle = IntPtr.Zero;
        }
    }
}
