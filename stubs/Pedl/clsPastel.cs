// Plain stand-in for the vendor's Pedl licence-code library: each code is a SHA-256 hash of all its
// arguments, so it changes with any of them. It imitates no vendor algorithm; the key arguments are
// taken as they are given.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pedl
{
    public class clsPastel
    {
        /// <summary>
        /// Registration code: sixteen hex digits derived from every argument
        /// </summary>
        public string GenerateRegCode(string Key1, string Key2, int PinCode, string Modules, string CountryCode, DateTime ExpiryDate,
            short NoUsers, short NoPOSUsers, short NoCompanies, int Version, short DBVersion, int CustomerCode, string AddOnModules)
        {
            byte[] hash = Hash(Key1, Key2, PinCode, Modules, CountryCode, ExpiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                NoUsers, NoPOSUsers, NoCompanies, Version, DBVersion, CustomerCode, AddOnModules);
            return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
        }

        /// <summary>
        /// PIN: at most nine digits derived from every argument
        /// </summary>
        public string GeneratePIN(string Key1, string Key2, string RegisteredName, string MachineName, string Module, int Version)
        {
            byte[] hash = Hash(Key1, Key2, RegisteredName, MachineName, Module, Version);
            return (BitConverter.ToUInt32(hash, 0) % 1000000000).ToString(CultureInfo.InvariantCulture);
        }

        private static byte[] Hash(params object[] Values)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", Values)));
            }
        }
    }
}
