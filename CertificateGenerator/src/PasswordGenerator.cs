using System;
using System.Linq;
using System.Security.Cryptography;

namespace CertificateGenerator
{
    public static class PasswordGenerator
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Returns a random passphrase of the given length, drawn from a cryptographic random source,
        /// with at least one upper-case letter, one lower-case letter and one digit.
        /// </summary>
        public static string GenerateValidPassword(int length)
        {
            if (length < 3)
                throw new ArgumentOutOfRangeException("length", "A valid password needs at least three characters");
            string password;
            do
            {
                password = RandomNumberGenerator.GetString(Characters, length);
            }
            while (!(password.Any(char.IsUpper) && password.Any(char.IsLower) && password.Any(char.IsDigit)));
            return password;
        }
    }
}
