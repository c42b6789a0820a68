using System.IO;
using Microsoft.Win32;

namespace ZallaRex
{
    /// <summary>
    /// The installed WELTETIX software as the registry names it: the full name of its exe in
    /// HKLM\SOFTWARE\WELTETIX (value "ExeFileName") and its directories in
    /// HKCU\SOFTWARE\WELTETIX\Directories (one value per name, e.g. "Data", "Measurement").
    /// Any failure reading the registry counts as not installed or no directory (null).
    /// </summary>
    public static class Weltetix
    {
        private const string Key = @"SOFTWARE\WELTETIX";

        private static string ReadString(RegistryKey root, string key, string name)
        {
            try
            {
                using (RegistryKey regkey = root.OpenSubKey(key))
                {
                    return regkey.GetValue(name) as string;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Installed when the registered exe exists.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                string exeFileName = ExeFileName;
                return exeFileName != null && File.Exists(exeFileName);
            }
        }

        public static string ExeFileName
        {
            get
            {
                return ReadString(Registry.LocalMachine, Key, "ExeFileName");
            }
        }

        public static string WeltetixMeasurementDirectoryName
        {
            get
            {
                return GetRegDirectoryName("Measurement");
            }
        }

        public static string GetRegDirectoryName(string name)
        {
            return ReadString(Registry.CurrentUser, Key + @"\Directories", name);
        }
    }
}
