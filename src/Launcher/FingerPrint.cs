/*
 * Derives a machine's hardware key. The machine name, processor count, 64-bit flag and registry
 * machine GUID are joined with '|' and hashed as UTF-8 with SHA-256, or with HMAC-SHA256 when
 * pHMac is true. The key is the first half of the hash in hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Launcher
{
    //
    // Hardware key: a hash of this machine's identifiers, the same on every run
    //

    public static class FingerPrint
    {
        private static readonly string C_MACHINE_GUID_KEY = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography";
        private static readonly string C_HMAC_SECRET = "Vulcan Launcher";

        public static string Get(bool pHMac)
        {
            string lIdentifiers = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.Is64BitOperatingSystem + "|" + GetMachineGuid();

            byte[] lHash;
            if (pHMac)
            {
                using (HMACSHA256 lHMac = new HMACSHA256(Encoding.UTF8.GetBytes(C_HMAC_SECRET)))
                {
                    lHash = lHMac.ComputeHash(Encoding.UTF8.GetBytes(lIdentifiers));
                }
            }
            else
            {
                using (SHA256 lSha = SHA256.Create())
                {
                    lHash = lSha.ComputeHash(Encoding.UTF8.GetBytes(lIdentifiers));
                }
            }

            // Takes 16 of the 32 hash bytes, two uppercase hex digits each once the dashes are
            // removed, so the key is always 32 characters; renaming the machine changes the key.
            return BitConverter.ToString(lHash, 0, 16).Replace("-", string.Empty);
        }

        // Windows' installation id; empty where the registry has none (Mono)
        private static string GetMachineGuid()
        {
            try
            {
                // Registry.GetValue gives null for a missing key; "as string" and ?? turn that,
                // and any non-string value, into empty.
                return (Registry.GetValue(C_MACHINE_GUID_KEY, "MachineGuid", string.Empty) as string) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
