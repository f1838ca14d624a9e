// Stand-in for the OpenSSL.NET wrapper (namespace OpenSSL.Core): only the members that this
// project calls, handing the work on to .NET.
using System;
using System.IO;

namespace OpenSSL.Core
{
    /// <summary>Called for the password of an encrypted PEM key.</summary>
    public delegate string PasswordHandler(bool verify, object userdata);

    /// <summary>A byte source or sink: a file or a memory buffer.</summary>
    public class BIO : IDisposable
    {
        public enum CloseOption { NoClose = 0, Close = 1 }

        private readonly Stream stream;
        private CloseOption closeOption = CloseOption.Close;

        public BIO(byte[] data)
        {
            stream = new MemoryStream(data, false);
        }

        private BIO(Stream s)
        {
            stream = s;
        }

        /// <summary>Opens a file: "r" reads it whole now, "w" and "w+" create or truncate it.</summary>
        public static BIO File(string path, string mode)
        {
            if (mode.StartsWith("r"))
                return new BIO(System.IO.File.ReadAllBytes(path));
            return new BIO(new FileStream(path, FileMode.Create, FileAccess.ReadWrite));
        }

        public void SetClose(CloseOption option)
        {
            closeOption = option;
        }

        internal byte[] ReadAll()
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        internal void Write(byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            if (closeOption == CloseOption.Close)
                stream.Dispose();
            else
                stream.Flush();
        }
    }

    /// <summary>An ordered collection of wrapper objects.</summary>
    public class Stack<T> : System.Collections.Generic.List<T>
    {
    }
}
