// Stand-in for the secure-transfer web API (/api/encrypt, /api/decrypt) and the licence server
// (/api/license/validate), on HttpListener at 127.0.0.1. Each message is kept encrypted under a key
// made from its password (PBKDF2, AES and an HMAC that tells a wrong password) until its expiry
// hours have passed or it has been read once. Every licence key is refused, whatever is sent.
// The JSON is written as the add-in reads it: no space after ':', only \" \\ \n \r \t escaped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class TransferServer : IDisposable
    {
        private const int Iterations = 20000;
        private const int DefaultHours = 24;

        private class Message
        {
            public byte[] Salt;
            public byte[] Box;
            public DateTime ExpiresUtc;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Message> _messages = new Dictionary<string, Message>();

        public TransferServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Usage: Server.exe [PORT]; it runs until stopped (Ctrl+C).
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using (new TransferServer(port))
            {
                Console.WriteLine($"http://127.0.0.1:{port} dinleniyor.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => _listener.Close();

        // One request at a time, so the messages need no lock.
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                string json;
                try { json = Answer(context.Request); }
                catch (Exception ex) { json = Error("Sunucu hatası: " + ex.Message); }

                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request)
        {
            switch (request.Url.AbsolutePath)
            {
                case "/api/encrypt": return Encrypt(request);
                case "/api/decrypt": return Decrypt(request);
                case "/api/license/validate": return "{\"valid\":false,\"reason\":\"invalid_key\"}";
                default: return Error("Bulunamadı.");
            }
        }

        private string Encrypt(HttpListenerRequest request)
        {
            var fields = new Dictionary<string, string>();
            var files = new List<string>();
            foreach (var (headers, data) in ReadParts(request))
            {
                string name = Regex.Match(headers, "\\bname=\"([^\"]*)\"").Groups[1].Value;
                var fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (!fileName.Success)
                {
                    fields[name] = Encoding.UTF8.GetString(data);
                    continue;
                }
                string type = Regex.Match(headers, "Content-Type:\\s*(\\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                files.Add("{\"name\":" + Str(fileName.Groups[1].Value) + ",\"type\":" + Str(type) +
                          ",\"data\":" + Str(Convert.ToBase64String(data)) + "}");
            }

            if (!fields.TryGetValue("password", out string password) || password.Length == 0)
                return Error("Şifre boş olamaz.");
            int hours = fields.TryGetValue("expiresHours", out string h) ? int.Parse(h) : DefaultHours;
            fields.TryGetValue("content", out string content);

            // The answer that /api/decrypt gives is what is kept, encrypted.
            string plain = "{\"content\":" + Str(content) + ",\"files\":[" + string.Join(",", files) + "]}";
            var salt = RandomBytes(16);
            string id = Convert.ToBase64String(RandomBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _messages[id] = new Message
            {
                Salt = salt,
                Box = Seal(Key(password, salt), Encoding.UTF8.GetBytes(plain)),
                ExpiresUtc = DateTime.UtcNow.AddHours(hours)
            };
            return "{\"id\":" + Str(id) + "}";
        }

        private string Decrypt(HttpListenerRequest request)
        {
            var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            string id = (string)body["id"] ?? "";

            if (!_messages.TryGetValue(id, out var message))
                return Error("Bağlantı bulunamadı veya daha önce görüntülenmiş.");
            if (DateTime.UtcNow > message.ExpiresUtc)
            {
                _messages.Remove(id);
                return Error("Bağlantının süresi dolmuş.");
            }

            var plain = Open(Key((string)body["password"] ?? "", message.Salt), message.Box);
            if (plain == null) return Error("Şifre yanlış.");

            // A link can be read once.
            _messages.Remove(id);
            return Encoding.UTF8.GetString(plain);
        }

        // The parts of a multipart/form-data body: each one's header text and its bytes.
        private static IEnumerable<(string headers, byte[] data)> ReadParts(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var bytes = body.ToArray();
            string boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);

            // The first delimiter stands at the very start, without the line break before it.
            int pos = IndexOf(bytes, delimiter.Skip(2).ToArray(), 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length - 2;
                if (start + 2 > bytes.Length || (bytes[start] == '-' && bytes[start + 1] == '-')) yield break;
                int headerEnd = IndexOf(bytes, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = IndexOf(bytes, delimiter, headerEnd + 4);
                if (headerEnd < 0 || next < 0) yield break;
                yield return (Encoding.UTF8.GetString(bytes, start + 2, headerEnd - start - 2),
                              bytes.Skip(headerEnd + 4).Take(next - headerEnd - 4).ToArray());
                pos = next + 2;
            }
        }

        private static int IndexOf(byte[] bytes, byte[] pattern, int from)
        {
            for (int i = Math.Max(from, 0); i <= bytes.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && bytes[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        // 64 bytes: the AES key, then the HMAC key.
        private static byte[] Key(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(64);
        }

        // HMAC, then the IV, then the AES-CBC cipher text.
        private static byte[] Seal(byte[] key, byte[] plain)
        {
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            {
                aes.Key = key.Take(32).ToArray();
                var ivAndCipher = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                return hmac.ComputeHash(ivAndCipher).Concat(ivAndCipher).ToArray();
            }
        }

        // Null when the HMAC doesn't match: the password is wrong.
        private static byte[] Open(byte[] key, byte[] box)
        {
            var ivAndCipher = box.Skip(32).ToArray();
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            {
                if (!hmac.ComputeHash(ivAndCipher).SequenceEqual(box.Take(32))) return null;
                aes.Key = key.Take(32).ToArray();
                aes.IV = ivAndCipher.Take(16).ToArray();
                return aes.CreateDecryptor().TransformFinalBlock(ivAndCipher, 16, ivAndCipher.Length - 16);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static string Error(string message) => "{\"error\":" + Str(message) + "}";

        private static string Str(string value) =>
            "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")
                                .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
    }
}
