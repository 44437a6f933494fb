/*
 * Talks to an HTTP service through two calls. `EncryptAsync` builds a multipart/form-data body by
 * hand in memory, posts it to `/api/encrypt` and turns the returned id into a view URL.
 * `DecryptAsync` posts the id and password as JSON to `/api/decrypt`. It then extracts the text
 * and the base64 file list from the reply with string searches rather than a JSON parser. Both
 * calls share one static `HttpClient` with a 120-second timeout, created in the static
 * constructor. Each call reads the base address from `TRANSFER_API_BASE` and falls back to a
 * built-in default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CalviVik
{
    /// <summary>
    /// Quaroto API client - multipart encrypt + JSON decrypt
    /// </summary>
    public static class QuarotoClient
    {
        private static readonly HttpClient _http;
        /// <summary>
        /// Re-read on every access, so changing the variable between calls redirects later
        /// requests.
        /// </summary>
        private static string ApiBase => Environment.GetEnvironmentVariable("TRANSFER_API_BASE") ?? "https://files.securemail.example";
        /// <summary>
        /// Written between parts and in the `Content-Type` header; the two must match for the
        /// server to split the body.
        /// </summary>
        private const string Boundary = "QuarotoBoundary123456";

        static QuarotoClient()
        {
            // Sets the process-wide protocol setting to TLS 1.2 alone before the shared client is
            // created.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        }

        /// <summary>
        /// Encrypt content + files → returns secure URL
        /// </summary>
        public static async Task<string> EncryptAsync(
            string body,
            List<(string name, string mimeType, byte[] data)> files,
            string password,
            string senderEmail = null,
            int expiresHours = 0)
        {
            // Text and raw file bytes share one stream. UTF-8 without a BOM keeps preamble bytes
            // out of the front of the body.
            var mem = new MemoryStream();
            var writer = new StreamWriter(mem, new UTF8Encoding(false));

            // Field: content
            WriteField(writer, "content", body ?? string.Empty);

            // Field: password
            WriteField(writer, "password", password);

            // Field: senderEmail (optional)
            if (!string.IsNullOrEmpty(senderEmail))
                WriteField(writer, "senderEmail", senderEmail);

            // Field: expiresHours (optional)
            if (expiresHours > 0)
                WriteField(writer, "expiresHours", expiresHours.ToString());

            // File parts
            foreach (var f in files)
            {
                writer.Write($"--{Boundary}\r\n");
                writer.Write($"Content-Disposition: form-data; name=\"files\"; filename=\"{f.name}\"\r\n");
                writer.Write($"Content-Type: {f.mimeType}\r\n");
                writer.Write("\r\n");
                // Flushing before writing to `mem` directly is required; otherwise the buffered
                // header text would land after the file bytes.
                writer.Flush();
                mem.Write(f.data, 0, f.data.Length);
                writer.Write("\r\n");
                // Flushes the trailing CRLF so the next part's boundary follows this part's data.
                writer.Flush();
            }

            // Final boundary
            writer.Write($"--{Boundary}--\r\n");
            writer.Flush();

            // The finished body is copied out of the stream. `TryAddWithoutValidation` writes the
            // boundary parameter exactly as given.
            var content = new ByteArrayContent(mem.ToArray());
            content.Headers.TryAddWithoutValidation(
                "Content-Type",
                $"multipart/form-data; boundary={Boundary}");

            // The status code is not examined; success or failure is decided from the body text
            // alone.
            var res = await _http.PostAsync(ApiBase + "/api/encrypt", content);
            var json = await res.Content.ReadAsStringAsync();

            // For `{"id":"abc123"}`, `idIdx` points at the quote before `id`, and adding 6 skips
            // the six characters `"id":"`. `idEnd` then finds the closing quote, giving the base
            // URL plus `/view/abc123`.
            int idIdx = json.IndexOf("\"id\":\"");
            if (idIdx >= 0)
            {
                int idStart = idIdx + 6;
                int idEnd = json.IndexOf("\"", idStart);
                if (idEnd > idStart)
                    return ApiBase + "/view/" + json.Substring(idStart, idEnd - idStart);
            }

            // Adding 9 skips the nine characters `"error":"`. Without a closing quote, the whole
            // body becomes the message.
            int errIdx = json.IndexOf("\"error\":\"");
            if (errIdx >= 0)
            {
                int start = errIdx + 9;
                int end = json.IndexOf("\"", start);
                throw new Exception(end > start ? json.Substring(start, end - start) : json);
            }

            // Reached when the body has neither an id nor an error field.
            throw new Exception("Sunucudan beklenmeyen yanıt:\n" + json);
        }

        /// <summary>
        /// Decrypt content using id + password → parse JSON response
        /// </summary>
        public static async Task<(string content, List<DecryptedFile> files)> DecryptAsync(
            string id,
            string password)
        {
            // Only backslash and quote in the password are escaped, with backslash first so the
            // backslashes added before quotes are not doubled.
            var reqBody = new StringContent(
                "{\"id\":\"" + id + "\",\"password\":\"" + password.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}",
                Encoding.UTF8, "application/json");

            var res = await _http.PostAsync(ApiBase + "/api/decrypt", reqBody);
            var json = await res.Content.ReadAsStringAsync();

            // The error field is checked before anything else, and any match ends the call with an
            // exception.
            int errIdx = json.IndexOf("\"error\":\"");
            if (errIdx >= 0)
            {
                int start = errIdx + 9;
                int end = json.IndexOf("\"", start);
                throw new Exception(end > start ? json.Substring(start, end - start) : "Sunucu hatası");
            }

            // A missing `content` key yields an empty string.
            string decryptedContent = ExtractJsonString(json, "content");

            // Parse files array
            var files = new List<DecryptedFile>();
            int filesIdx = json.IndexOf("\"files\":[");
            if (filesIdx >= 0)
            {
                int arrayStart = json.IndexOf("[", filesIdx);
                // Uses the last `]` in the whole response, so `arr` runs from the files array to
                // that point.
                int arrayEnd = json.LastIndexOf("]");
                if (arrayEnd > arrayStart)
                {
                    string arr = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                    int pos = 0;
                    while (pos < arr.Length)
                    {
                        int objStart = arr.IndexOf("{", pos);
                        if (objStart < 0) break;
                        
                        // Counting braces finds the close matching each object's opening brace, so
                        // a nested object stays inside one slice. Braces inside a string, such as a
                        // file name, don't count.
                        int braceCount = 0;
                        bool inString = false;
                        int objEnd = objStart;
                        for (int i = objStart; i < arr.Length; i++)
                        {
                            // Inside a string, a backslash skips the next character, so an escaped
                            // quote does not end the string.
                            if (inString) { if (arr[i] == '\\') i++; else if (arr[i] == '"') inString = false; continue; }
                            if (arr[i] == '"') inString = true;
                            if (arr[i] == '{') braceCount++;
                            if (arr[i] == '}') { braceCount--; if (braceCount == 0) { objEnd = i; break; } }
                        }

                        // If no matching brace is found, `objEnd` stays at `objStart`, `obj` is
                        // just `{`, and scanning resumes one character later.
                        string obj = arr.Substring(objStart, objEnd - objStart + 1);
                        string fileName = ExtractJsonString(obj, "name");
                        string fileType = ExtractJsonString(obj, "type");
                        string fileData = ExtractJsonString(obj, "data");

                        // Entries without a name or data are skipped. Invalid base64 makes
                        // `Convert.FromBase64String` throw `FormatException`, which ends the whole
                        // call.
                        if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(fileData))
                        {
                            var bytes = Convert.FromBase64String(fileData);
                            files.Add(new DecryptedFile { Name = fileName, Type = fileType, Data = bytes });
                        }

                        pos = objEnd + 1;
                    }
                }
            }

            return (decryptedContent, files);
        }

        /// <summary>
        /// Decodes the first `"key":"` value in the text, stopping at the first unescaped quote or
        /// at the end of the text. It translates `\n`, `\r`, `\t`, `\"`, `\\` and `\/`, and keeps
        /// any other escape as a backslash plus the character. It returns an empty string when the
        /// key pattern is absent.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            var pattern = "\"" + key + "\":\"";
            int pos = json.IndexOf(pattern);
            if (pos < 0) return string.Empty;
            int start = pos + pattern.Length;
            var sb = new StringBuilder();
            int end = start;
            while (end < json.Length && json[end] != '"')
            {
                char c = json[end++];
                // A backslash at the very end of the text is appended literally.
                if (c != '\\' || end >= json.Length) { sb.Append(c); continue; }
                char next = json[end++];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': case '\\': case '/': sb.Append(next); break;
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one part as boundary line, disposition header, blank line, value, CRLF. It
        /// flushes at the end so `mem` is current before any bytes are written to it directly.
        /// </summary>
        private static void WriteField(StreamWriter writer, string fieldName, string value)
        {
            writer.Write($"--{Boundary}\r\n");
            writer.Write($"Content-Disposition: form-data; name=\"{fieldName}\"\r\n");
            writer.Write("\r\n");
            writer.Write(value);
            writer.Write("\r\n");
            writer.Flush();
        }
    }
}
