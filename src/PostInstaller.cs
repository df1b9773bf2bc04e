/*
 * Stores an MD5 digest of a config file from the install folder in HKLM with its two 16-character
 * halves swapped, and can later check that file against the stored value. Main runs only the
 * storing path, while IsCData swaps each stored value back and compares it with a fresh digest.
 * Both depend on the AppPath registry value, and both turn registry and file errors into empty
 * strings or false instead of exceptions.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Win32;

namespace Ixtevik.DTV_X.Model
{
    internal class PostInstaller
    {
        /// <summary>
        /// Exit code is 0 when the hash was stored and -1 on any failure; the arguments are not
        /// read.
        /// </summary>
        static int Main(string[] args)
        {
            if (CCCheck.WriteHashValue() == true)
            {
                return 0;
            }
            return -1;
        }
    }

    internal class CCCheck
    {
        /// <summary>
        /// A file's position in this array is also its registry value name under hashKey, so this
        /// file is stored as value "0".
        /// </summary>
        private static readonly string[] hashFileNameFromIdx = new string[] {"StationTV_X.exe.config"};
        private static readonly string hashKey = @"SOFTWARE\IXTEVIK\StationTV_X\StationTVXData";
        private static readonly string stvxKey = @"SOFTWARE\IXTEVIK\StationTV_X\";

        public static bool WriteHashValue()
        {
            if (SetData(0) == false)
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Passes only when each listed file has a stored value that, once swapped back, equals the
        /// file's current digest.
        /// </summary>
        public static bool IsCData()
        {
            for (int ii = 0; ii < hashFileNameFromIdx.Length; ii++)
            {
                // A missing registry value and a file that cannot be read both give an empty
                // string; an empty stored hash never counts as a match.
                string nowHash = GetData(ii);
                if (nowHash == string.Empty || nowHash != GetFileHash(ii))
                {
                    return false;
                }
            }

            return true;
        }

        private static string GetData(int idx)
        {
            string keyName = hashKey;
            string valueName = idx.ToString();
            string hashStr = GetRegistryValue(keyName, valueName);

            // A missing key or value arrives here as null, and RotateHash returns the empty string
            // for it.
            if (hashStr == null)
            {
                hashStr = string.Empty;
            }

            // ローテーションは元に戻す
            return RotateHash(hashStr);
        }

        private static bool SetData(int idx)
        {
            string keyName = hashKey;
            string valueName = idx.ToString();

            string hashStr = GetFileHash(idx);

            if (hashStr == string.Empty)
            {
                return false;
            }

            // 取得したハッシュ値の文字列の先頭と後半を逆に
            string value = RotateHash(hashStr);
            if (value == string.Empty)
            {
                return false;
            }

            return SetRegistryValue(keyName, valueName, value);
        }

        /// <summary>
        /// Swapping the halves undoes itself, so the same method encodes and decodes:
        /// "0123456789abcdef" + "fedcba9876543210" becomes "fedcba9876543210" + "0123456789abcdef",
        /// and a second call restores the input. Any length other than 32 gives an empty string,
        /// which callers read as failure.
        /// </summary>
        private static string RotateHash(string str)
        {
            StringBuilder sBuilder = new StringBuilder();

            if (str.Length != 32)
            {
                return string.Empty;
            }

            sBuilder.Append(str.Substring(16, 16));
            sBuilder.Append(str.Substring(0, 16));

            return sBuilder.ToString();
        }

        private static string GetFileHash(int idx)
        {
            if (idx >= hashFileNameFromIdx.Length)
            {
                return string.Empty;
            }
            // A missing AppPath gives a null folder, so Path.Combine throws, and that or any file
            // error from Calc ends here as an empty string.
            try
            {
                string dir = CCCheck.GetRegistryValue(CCCheck.stvxKey, "AppPath");
                string path = Path.Combine(dir, hashFileNameFromIdx[idx]);
                return CCCheck.Calc(path);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string Calc(string path)
        {
            byte[] hashResult;
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                hashResult = md5.ComputeHash(fs);
            }


            StringBuilder builder = new StringBuilder();
            foreach (byte b in hashResult)
            {
                // Each of the 16 MD5 bytes becomes two lowercase hex digits, giving the 32
                // characters RotateHash requires.
                builder.Append(b.ToString("x2"));
            }

            return builder == null ? string.Empty : builder.ToString();
        }

        private static string GetRegistryValue(string rKeyName, string valueName)
        {
            string val = "";
            try
            {
                // A missing key makes OpenSubKey return null, so GetValue throws and the catch
                // returns null; a missing or non-string value also yields null through the as
                // cast.
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(rKeyName);
                val = rKey.GetValue(valueName) as string;

                rKey.Close();
            }
            catch (Exception)
            {
                return null;
            }

            return val;
        }

        private static bool SetRegistryValue(string rKeyName, string rValueName, object rVal)
        {
            try
            {
                // The key is opened writable first; if it does not exist, CreateSubKey makes it,
                // and a denied write under HKLM throws and returns false.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(rKeyName, true);

                if (regKey != null)
                {
                    regKey.SetValue(rValueName, rVal);
                    regKey.Close();
                    return true;
                }

                regKey = Registry.LocalMachine.CreateSubKey(rKeyName);
                if (regKey != null)
                {
                    regKey.SetValue(rValueName, rVal);
                    regKey.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }
    }
}
