/*
 * Takes one Base64 command-line argument, decrypts it with AES to get a Jet database file name and
 * its password, and compacts that database in place. Main runs the steps in order, and the salt
 * must be set before DecString runs because the key derivation reads it. Each failing stage prints
 * its own code, error_1 to error_4, and ends the run; success prints "ok". Comp writes a compacted
 * copy beside the original and then swaps it in.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using JRO;
using System.Security.Cryptography;
using System.Data.Common;

namespace EasyCompact
{
    class Program
    {
        #region décryptage
        /// <summary>
        /// Static so that DecString can read it. It stays null until Main assigns it.
        /// </summary>
        static byte[] _salt;
        #endregion

        static void Main(string[] args)
        {
            #region décryptage
            // Exactly one argument is accepted. The exit code is 0 even on error, so a caller must
            // read the printed text to know the outcome.
            if (args == null || args.Length != 1)
            {
                Console.WriteLine("error_1");
                Thread.Sleep(100);
                Environment.Exit(0);
            }
            string plain = ""; string f = ""; string p = "";
            try
            {
                _salt = System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                plain = DecString(args[0], "PASSPHRASE_PLACEHOLDER");
            }
            catch
            {
                Console.WriteLine("error_2");
                Thread.Sleep(100);
                Environment.Exit(0);
            }
            try
            {
                // The file name is everything up to and including the first "DB.mdb", and the
                // password is the remainder; a text without "DB.mdb" ends in error_3.
                int i = plain.IndexOf("DB.mdb") + 6;
                if (i < 6)
                    throw new FormatException();
                f = plain.Substring(0, i);
                p = plain.Substring(i);
            }
            catch
            {
                Console.WriteLine("error_3");
                Thread.Sleep(100);
                Environment.Exit(0);
            }
            #endregion

            #region EasyCompact
            try
            {
                Comp(f, p);
                Console.WriteLine("ok");
            }
            catch { Console.WriteLine("error_4"); }
            #endregion
        }

        #region décryptage
        /// <summary>
        /// Throws on a null or empty input, on bad Base64 and on failed decryption. Main turns any
        /// of these into error_2.
        /// </summary>
        public static string DecString(string cip, string sec)
        {
            if (string.IsNullOrEmpty(cip))
                throw new ArgumentNullException("cip");
            if (string.IsNullOrEmpty(sec))
                throw new ArgumentNullException("sec");
            RijndaelManaged aes = null;
            string plain = null;
            try
            {
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sec, _salt);
                aes = new RijndaelManaged() { KeySize = 256 };
                aes.Key = key.GetBytes(aes.KeySize / 8);
                // The key and IV are consecutive bytes of one PBKDF2 stream: the first 32 bytes
                // (256/8) form the key and the next 16 bytes (the default 128-bit block) form the
                // IV.
                aes.IV = key.GetBytes(aes.BlockSize / 8);
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cip)))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            plain = sr.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                if (aes != null)
                    aes.Clear();
            }
            // Every '=' in the decrypted text becomes '#', so both the file name and the password
            // carry this change.
            plain = plain.Replace("=", "#");
            return plain;
        }
        #endregion

        #region EasyCompact
        public static void Comp(string f, string p)
        {
            // The file name is resolved against the executable's folder. If f is a rooted path,
            // Path.Combine returns f unchanged.
            string db = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), f);
            // The temporary copy has a random name and the same extension, in the same folder, so
            // the later File.Move stays within one directory.
            string tmp = Path.Combine(Path.GetDirectoryName(db), Path.GetRandomFileName() + Path.GetExtension(db));
            string src = new DbConnectionStringBuilder() { { "Provider", "Microsoft.Jet.OLEDB.4.0" }, { "Data Source", db }, { "Jet OLEDB:Database Password", p } }.ConnectionString;
            // Engine Type=5 sets the output format of the compacted copy; the password is
            // reapplied so the replacement opens with the same one. The builder quotes values
            // that hold a semicolon or quote.
            string dest = new DbConnectionStringBuilder() { { "Provider", "Microsoft.Jet.OLEDB.4.0" }, { "Data Source", tmp }, { "Jet OLEDB:Engine Type", 5 }, { "Jet OLEDB:Database Password", p } }.ConnectionString;
            IJetEngine je = new JetEngineClass();
            je.CompactDatabase(src, dest);
            // If CompactDatabase throws, this line and the move are skipped, so the original file
            // stays untouched and Main prints error_4.
            File.Delete(db);
            File.Move(tmp, db);
        }
        #endregion
    }
}
