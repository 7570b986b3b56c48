using System.Security.Cryptography;

namespace SoldeNia.Standard.Helpers
{
    public static class StringHelpers
    {
        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        private const string Digits = "0123456789";

        /// <summary>
        /// A random text of letters and digits of the given length, drawn from the system's
        /// cryptographic random source; with <paramref name="lowerCase"/> the letters are lower case
        /// only.
        /// </summary>
        public static string RandomString(int length, bool lowerCase)
        {
            var characters = (lowerCase ? Letters.ToLowerInvariant() : Letters) + Digits;
            return RandomNumberGenerator.GetString(characters, length);
        }
    }
}
