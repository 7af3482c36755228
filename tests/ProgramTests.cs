/*
 * Runs the built EasyCompact.exe under mono as a child process and checks its trimmed standard
 * output. Enc builds the encrypted argument a calling application would pass, and Run starts the
 * process and returns what it printed. One theory compacts a temporary database and checks that it
 * is replaced in place; the other checks the error code printed for each bad argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EasyCompact.Tests
{
    public class ProgramTests
    {
        // Encrypts as a calling application does, with the passphrase and salt of Program.cs.
        static string Enc(string plain)
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes("PASSPHRASE_PLACEHOLDER", Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            RijndaelManaged aes = new RijndaelManaged() { KeySize = 256 };
            // Key and IV come from one derived-byte stream, so reading 32 bytes and then 16 must
            // match the order used on the decrypting side.
            aes.Key = key.GetBytes(32);
            aes.IV = key.GetBytes(16);
            byte[] b = Encoding.UTF8.GetBytes(plain);
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(b, 0, b.Length));
        }

        static string Run(string arg)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasyCompact.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arg) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process pr = Process.Start(psi))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                string o = pr.StandardOutput.ReadToEnd();
                pr.WaitForExit();
                return o.Trim();
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData(";x")]
        public void CompactsDatabaseInPlace(string dirSuffix)
        {
            // The ";x" case puts a semicolon, the connection-string separator, into the path.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + dirSuffix);
            Directory.CreateDirectory(dir);
            string db = Path.Combine(dir, "shopDB.mdb");
            File.WriteAllText(db, "tables");
            Assert.Equal("ok", Run(Enc(db + "pw1")));
            Assert.Equal("tables", File.ReadAllText(db));
            // A single file means no temporary copy is left beside the database.
            Assert.Single(Directory.GetFiles(dir));
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(false, "", "error_1")]
        [InlineData(false, "not-a-ciphertext", "error_2")]
        [InlineData(true, "data/shop.mdbpw1", "error_3")]
        [InlineData(true, "missingDB.mdbpw1", "error_4")]
        public void ErrorPaths(bool encrypt, string arg, string expected)
        {
            Assert.Equal(expected, Run(encrypt ? Enc(arg) : arg));
        }
    }
}
