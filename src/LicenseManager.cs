/*
 * Stores license state under a per-user registry key and checks it against a remote service.
 * Validate reads the stored key and posts it with a machine id and the machine name, and each
 * successful check records the current UTC time. If the call throws, a success recorded less than
 * seven days earlier still counts as valid. The machine id is a GUID created on first use and
 * reused afterwards. Replies are read with plain string searches rather than a JSON library.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CalviVik
{
    public class LicenseResult
    {
        public bool Valid { get; set; }
        /// <summary>
        /// Holds a code set locally (no_key, offline or offline_grace) or the reason text the
        /// server sends. It is null when the reply has none.
        /// </summary>
        public string Reason { get; set; }
        public string ExpiresAt { get; set; }
    }

    public static class LicenseManager
    {
        private const string RegPath    = @"Software\QuarotoAddin";
        /// <summary>
        /// Read on every access. When the LICENSE_API_BASE environment variable is set, it replaces
        /// the built-in base address.
        /// </summary>
        private static string ApiBase => Environment.GetEnvironmentVariable("LICENSE_API_BASE") ?? "http://fs.securetransfer.example";
        private const int    GraceDays  = 7;

        // ── Cihaz ID ─────────────────────────────────────────────────────
        public static string GetMachineId()
        {
            // CreateSubKey opens the key or creates it, so the first call also creates the
            // add-in's registry key.
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                string id = key.GetValue("MachineId") as string;
                if (!string.IsNullOrEmpty(id)) return id;

                // İlk çalışmada MachineId üret ve sakla
                id = Guid.NewGuid().ToString();
                // The id is kept per Windows user, so later runs under that user send the same id.
                key.SetValue("MachineId", id);
                return id;
            }
        }

        // ── Lisans anahtarı oku/kaydet ──────────────────────────────────

        public static string GetLicenseKey()
        {
            // OpenSubKey returns null when the key does not exist yet, and the null-conditional
            // turns that into a null license key.
            using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                return key?.GetValue("LicenseKey") as string;
        }

        public static void SaveLicenseKey(string licenseKey)
        {
            // A null key is stored as an empty string, which Validate treats the same as no key.
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                key.SetValue("LicenseKey", licenseKey ?? "");
        }

        // ── API doğrulama ────────────────────────────────────────────────

        public static LicenseResult Validate()
        {
            string licenseKey = GetLicenseKey();
            if (string.IsNullOrEmpty(licenseKey))
                return new LicenseResult { Valid = false, Reason = "no_key" };

            try
            {
                // Only an exception from the call, such as a timeout or a connection failure,
                // takes the offline path. A reply with valid false is returned as it is and leaves
                // the stored success time unchanged.
                var result = Task.Run(() => CallApi(licenseKey)).GetAwaiter().GetResult();
                if (result.Valid)
                    SaveLastValidTime();
                return result;
            }
            catch
            {
                // Sunucuya ulaşılamıyor — son geçerli tarihi kontrol et
                var lastValid = GetLastValidTime();
                // For example, a last success 6.5 days ago gives offline_grace, while 7 days or
                // more, or no recorded success, gives offline.
                if (lastValid.HasValue && (DateTime.UtcNow - lastValid.Value).TotalDays < GraceDays)
                    return new LicenseResult { Valid = true, Reason = "offline_grace" };

                // Grace period doldu
                return new LicenseResult { Valid = false, Reason = "offline" };
            }
        }

        /// <summary>
        /// Creates a new HttpClient for each call with a 10-second timeout. The reply body is read
        /// whatever the HTTP status is.
        /// </summary>
        private static async Task<LicenseResult> CallApi(string licenseKey)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(10);

                string machineId = GetMachineId();
                string machineName = Environment.MachineName;

                var body = $"{{\"key\":\"{licenseKey}\",\"machineId\":\"{machineId}\",\"machineName\":\"{machineName}\"}}";
                var content = new StringContent(body, Encoding.UTF8, "application/json");

                var response = await http.PostAsync($"{ApiBase}/api/license/validate", content);
                var json = await response.Content.ReadAsStringAsync();

                // { "valid": true/false, "reason": "...", "expiresAt": "..." }
                bool valid = json.Contains("\"valid\":true");
                // Valid was set only if the exact text "valid":true appears, with no space after
                // the colon. A missing field comes back as null.
                string reason = ExtractJsonString(json, "reason");
                string expiresAt = ExtractJsonString(json, "expiresAt");

                return new LicenseResult { Valid = valid, Reason = reason, ExpiresAt = expiresAt };
            }
        }

        // ── Son geçerli tarih grace period için ──────────────────────────

        private static void SaveLastValidTime()
        {
            // The time is stored in round-trip "o" format so GetLastValidTime can parse it back as
            // UTC.
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                key.SetValue("LastValidUtc", DateTime.UtcNow.ToString("o"));
        }

        private static DateTime? GetLastValidTime()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                string val = key?.GetValue("LastValidUtc") as string;
                if (string.IsNullOrEmpty(val)) return null;
                // RoundtripKind keeps the UTC kind from the stored Z suffix, so Validate subtracts
                // UTC from UTC. Unparsable text counts as no record.
                return DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) ? dt : (DateTime?)null;
            }
        }

        // ── Basit JSON ayrıştırıcı ──────────────────────────────────────

        private static string ExtractJsonString(string json, string fieldName)
        {
            // Finds the first "name":" sequence and returns the text up to the next quote; for
            // example, {"reason":"expired"} gives expired. An empty value, or a space after the
            // colon, gives null.
            string marker = "\"" + fieldName + "\":\"";
            int idx = json.IndexOf(marker);
            if (idx < 0) return null;
            int start = idx + marker.Length;
            int end   = json.IndexOf('"', start);
            return end > start ? json.Substring(start, end - start) : null;
        }

        // ── Hata mesajı (kullanıcıya gösterilecek) ──────────────────────

        public static string GetErrorMessage(string reason)
        {
            // Any unknown or null reason falls through to the generic message.
            switch (reason)
            {
                case "no_key":
                    return "Lisans anahtarı girilmemiş.\nLütfen lisans anahtarınızı girin.";
                case "invalid_key":
                    return "Geçersiz lisans anahtarı.\nLütfen anahtarınızı kontrol edin.";
                case "revoked":
                    return "Bu lisans iptal edilmiş.\nBilgi için yöneticinize başvurun.";
                case "expired":
                    return "Lisansınızın süresi dolmuş.\nYenilemek için bize ulaşın.";
                case "max_devices":
                    return "Bu lisans için maksimum cihaz sayısına ulaşıldı.\nYeni cihaz eklemek için bize ulaşın.";
                case "offline":
                    return "Sunucuya bağlanılamadı ve grace period doldu.\nİnternet bağlantınızı kontrol edin.";
                default:
                    return "Lisans doğrulanamadı.\nBilgi için bize ulaşın.";
            }
        }
    }
}
