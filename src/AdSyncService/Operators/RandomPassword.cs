/*
 * Builds a 16-character password from a cryptographic random source by mapping each random byte
 * onto the 64 allowed characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace AdSyncService.Operators
{
    public static class RandomPassword
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        private const int Length = 16;

        /// <summary>
        /// A password drawn from a cryptographic random source; 64 characters keep each byte
        /// unbiased.
        /// </summary>
        public static string Generate()
        {
            byte[] bytes = new byte[Length];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            var sb = new StringBuilder(Length);
            foreach (byte b in bytes)
            {
                // 256 is four times 64, so each character comes from exactly four byte values; for
                // example, byte 200 gives 200 % 64 = 8, the ninth character, I.
                sb.Append(Characters[b % Characters.Length]);
            }
            return sb.ToString();
        }
    }
}
