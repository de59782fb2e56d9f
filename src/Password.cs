using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Binarnik
{
    // Пароль программы: PBKDF2 со случайной солью.
    internal static class Password
    {
        /// <summary>
        /// Only checks that the file exists. Its content is not validated.
        /// </summary>
        public static bool IsSet { get { return File.Exists(Paths.Password); } }

        // вход: открытый пароль и соль; выход: 32 байта PBKDF2
        static byte[] Hash(string password, byte[] salt)
        {
            // HMAC-SHA1 PBKDF2 with 50000 iterations. The same password and salt always give the
            // same 32 bytes.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, 50000))
                return kdf.GetBytes(32);
        }

        public static void Set(string password)
        {
            const int saltLength = 16;
            byte[] saltBytes = new byte[saltLength];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(saltBytes);
            Directory.CreateDirectory(Paths.DataDir);
            // Format: base64 salt, colon, base64 hash.
            File.WriteAllText(Paths.Password, Convert.ToBase64String(saltBytes) + ":" + Convert.ToBase64String(Hash(password, saltBytes)));
            Lock();
        }

        // Ребёнок не должен читать соль и хеш: доступ к файлу только у SYSTEM и администраторов.
        public static void Lock()
        {
            if (!File.Exists(Paths.Password)) return;
            // Well-known SIDs: SYSTEM and Administrators get full control. Inherited entries are
            // dropped.
            Setup.Run("icacls.exe", "\"" + Paths.Password + "\" /inheritance:r /grant:r *S-1-5-18:F *S-1-5-32-544:F /Q");
            // Removes any entry left for the built-in Users group.
            Setup.Run("icacls.exe", "\"" + Paths.Password + "\" /remove *S-1-5-32-545 /Q");
        }

        // Сравнение без выхода на первом отличии: тайминг иначе раскрывал бы совпадение
        public static bool Check(string password)
        {
            try
            {
                string[] fields = File.ReadAllText(Paths.Password).Trim().Split(new [] { ':' });
                // Any read or parse failure lands in the catch and counts as a wrong password.
                byte[] stored = Convert.FromBase64String(fields[1]);
                byte[] computed = Hash(password, Convert.FromBase64String(fields[0]));
                // Differing lengths alone make diff nonzero.
                int diff = stored.Length ^ computed.Length;
                for (int i = 0; i < stored.Length && i < computed.Length; i++)
                    diff |= stored[i] ^ computed[i];
                return diff == 0;
            }
            catch (Exception) { return false; }
        }
    }
}
