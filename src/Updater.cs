using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

namespace Binarnik
{

    // Обновления: раз в час сверяем версию, скачиваем exe и его подпись.
    // Без верной подписи открытым ключом файл не ставится.
    internal static class Updater
    {
        const string BaseUrl = "https://updates.example/binarnik-updates/raw/branch/main/";

        // RSA, открытый ключ для проверки подписи обновления.
        const string PublicKey =
            "<RSAKeyValue><Modulus>18uAIk1J6osak5RDSJoeM7kAMZzC5Nm42kpq3X6YyJ1PiV+cjKn6PpsGV7o" +
            "rhbDvdYun2SQc5xyTJ96flvhoRqDkmpga75y1YGNgxizpAKcM9HM0Qz2TGD+boV14rSLSEsZSq3rtKFKYr" +
            "T9QZplIksrU3MRux+bjMTVEG3C5L/OjcKGrW/zsXxdbgcpPVpd61outjVZUP1ucsnUevm4S7dcPK3x+JfT" +
            "aE0lx/fDDC+qlpdEFjrnWZZ10WL/3g1tYlG+pwSYjE2MBqyPB8L8V9rBcSK+DFYUvMawwRU6bkUHn8yeRu" +
            "f3VzjVaIcNig96/EEBZya6DXGC2/aiXq0gWF2trDc9NUUjWmYhAvqDEi/ey/Hpw8ZCG4Rf8DDwynUwUNIb" +
            "ktdmXfyX6dxalpMFZ83TfsVXyzjxQuS9jcy0gA+CdDFBuCiRpvJqUcBDhXxuS7MD4DzcZtVt4vk/0nLbq8" +
            "UUACVFbVkN9i2u0QtkaDsQz+tCJRUOvDiLIwEkC8M8p</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        static readonly string Exe = Path.Combine(Path.Combine(Paths.DataDir, "update"), "binarnik.exe");

        // версия, которую однажды отвергли за неверную подпись: с ней больше не бежим
        static string rejected;

        public static Version Current
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static void Check()
        {
            // Adds TLS 1.2 and keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // BINARNIK_UPDATE_URL, если задана, заменяет адрес по умолчанию.
            string baseUrl = Environment.GetEnvironmentVariable("BINARNIK_UPDATE_URL") ?? BaseUrl;
            using (WebClient wc = new WebClient())
            {
                string text = wc.DownloadString(baseUrl + "version.txt").Trim();
                Version version;
                if (!Version.TryParse(text, out version))
                    throw new Exception("непонятная версия «" + text + "»");
                // Only strictly newer versions are fetched. A rejected version is skipped until
                // version.txt changes; the memory lasts until the service restarts.
                if (version <= Current || text == rejected) return;
                byte[] exe = wc.DownloadData(baseUrl + "binarnik.exe");
                byte[] sig = Convert.FromBase64String(wc.DownloadString(baseUrl + "binarnik.exe.sig").Trim());
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keep the imported public key out of the machine key store.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    // PKCS#1 v1.5 with SHA-256 over the exact downloaded bytes.
                    if (!rsa.VerifyData(exe, "SHA256", sig))
                    {
                        rejected = text;
                        throw new Exception("версия " + text + " с неверной подписью — не ставлю");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Exe));
                // Written only after the signature checks out. Replaces any earlier download.
                File.WriteAllBytes(Exe, exe);
                Version fresh = AssemblyName.GetAssemblyName(Exe).Version;
                // Stops a version.txt that is ahead of the exe from triggering a download every
                // hour.
                if (fresh <= Current)
                {
                    // version.txt и сам exe разошлись
                    rejected = text;
                    throw new Exception("в exe версия " + fresh + ", не новее " + Current + " — не ставлю");
                }
                Logger.Write("Обновление: скачана версия " + fresh + ", устанавливаю");
                // Installation continues in the new process. This method returns once it starts.
                Process.Start(new ProcessStartInfo(Exe, "selfupdate")
                    { UseShellExecute = false, CreateNoWindow = true });
            }
        }
    }
}
