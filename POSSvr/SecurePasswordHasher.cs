using System;
using System.Security.Cryptography;

namespace POSSvr
{
    /// <summary>
    /// Salted PBKDF2 password hashes, stored as "$HASH$V1$&lt;iterations&gt;$&lt;base64 salt and hash&gt;".
    /// </summary>
    public static class SecurePasswordHasher
    {
        private const int SaltSize = 16;
        private const int HashSize = 20;
        private const int Iterations = 10000;

        public static string Hash(string password)
        {
            byte[] salt = new byte[SaltSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            byte[] hash = new Rfc2898DeriveBytes(password, salt, Iterations).GetBytes(HashSize);
            byte[] hashBytes = new byte[SaltSize + HashSize];
            Array.Copy(salt, 0, hashBytes, 0, SaltSize);
            Array.Copy(hash, 0, hashBytes, SaltSize, HashSize);
            return "$HASH$V1$" + Iterations + "$" + Convert.ToBase64String(hashBytes);
        }

        /// <summary>
        /// False for a wrong password, for a hash that is not in this form and for one of the wrong
        /// length; a hash whose last part is not base64 throws FormatException.
        /// </summary>
        public static bool Verify(string password, string hashedPassword)
        {
            string[] parts = (hashedPassword ?? "").Split('$');
            int iterations;
            if (password == null || parts.Length != 5 || parts[1] != "HASH" || parts[2] != "V1" || !int.TryParse(parts[3], out iterations))
            {
                return false;
            }
            byte[] hashBytes = Convert.FromBase64String(parts[4]);
            if (hashBytes.Length != SaltSize + HashSize)
            {
                return false;
            }
            byte[] salt = new byte[SaltSize];
            Array.Copy(hashBytes, 0, salt, 0, SaltSize);
            byte[] hash = new Rfc2898DeriveBytes(password, salt, iterations).GetBytes(HashSize);
            int diff = 0;
            for (int i = 0; i < HashSize; i++)
            {
                diff |= hashBytes[i + SaltSize] ^ hash[i];
            }
            return diff == 0;
        }
    }
}
