/*
 * Tests CCCheck, which hashes the application's config file and stores the hash in the registry.
 * The constructor points the registry value AppPath at a fresh temporary folder, so each test
 * starts with no config file. Tests then either run the assembly's entry point or call the static
 * methods directly. The config file name and the registry key paths are read from CCCheck's
 * private static fields through reflection, so the tests follow whatever values the class holds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Ixtevik.DTV_X.Model
{
    public class CCCheckTests
    {
        private readonly string appDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string configPath;

        public CCCheckTests()
        {
            // The tests write HKEY_LOCAL_MACHINE: it must be a temporary folder, never the machine's own.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")));

            Directory.CreateDirectory(appDir);
            // The config file is the first name in the hashFileNameFromIdx array.
            configPath = Path.Combine(appDir, ((string[])Field("hashFileNameFromIdx"))[0]);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey((string)Field("stvxKey")))
            {
                key.SetValue("AppPath", appDir);
            }
        }

        private static object Field(string name)
        {
            return typeof(CCCheck).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static int RunInstaller()
        {
            // ExecuteAssembly runs the assembly's entry point in this domain and returns its exit
            // code.
            return AppDomain.CurrentDomain.ExecuteAssembly(typeof(CCCheck).Assembly.Location);
        }

        [Fact]
        public void MainStoresTheConfigHashWithItsHalvesSwapped()
        {
            File.WriteAllText(configPath, "<configuration />");

            Assert.Equal(0, RunInstaller());

            StringBuilder md5 = new StringBuilder();
            using (MD5 hasher = MD5.Create())
            {
                foreach (byte b in hasher.ComputeHash(File.ReadAllBytes(configPath)))
                {
                    md5.Append(b.ToString("x2"));
                }
            }
            string hash = md5.ToString();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey((string)Field("hashKey")))
            {
                // The expected value is the 32-character lowercase hex MD5 with its halves
                // swapped, e.g. "0123456789abcdef" + "fedcba9876543210" becomes "fedcba9876543210"
                // + "0123456789abcdef".
                Assert.Equal(hash.Substring(16) + hash.Substring(0, 16), key.GetValue("0"));
            }
        }

        [Fact]
        public void MainFailsWhenTheConfigFileIsMissing()
        {
            // No config file is written, and appDir is new for each test, so the file is absent.
            Assert.Equal(-1, RunInstaller());
        }

        [Fact]
        public void IsCDataHoldsUntilTheConfigChanges()
        {
            // Nothing stored and no config file to hash: nothing is verified.
            Registry.LocalMachine.DeleteSubKeyTree((string)Field("hashKey"), false);
            Assert.False(CCCheck.IsCData());

            File.WriteAllText(configPath, "<configuration />");
            // Stores the current hash so that IsCData has something to compare against.
            Assert.True(CCCheck.WriteHashValue());

            Assert.True(CCCheck.IsCData());

            File.WriteAllText(configPath, "<configuration changed=\"1\" />");
            // Any change to the content changes the MD5, so the stored hash no longer matches.
            Assert.False(CCCheck.IsCData());
        }
    }
}
