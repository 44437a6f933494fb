/*
 * Calls QuarotoClient directly against the local transfer server. It checks that a message with
 * awkward text and binary files decrypts exactly once to what was sent. It also checks that the
 * server's refusals come back as exceptions carrying the server's own message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CalviVik.Tests
{
    public class QuarotoClientTests
    {
        private static readonly List<(string name, string mimeType, byte[] data)> NoFiles =
            new List<(string name, string mimeType, byte[] data)>();

        public QuarotoClientTests() { _ = Support.ServerBase; }

        /// <summary>
        /// The id is whatever follows the last slash of the returned link.
        /// </summary>
        private static string Id(string link) => link.Substring(link.LastIndexOf('/') + 1);

        [Fact]
        public async Task MessageDecryptsOnceToWhatWasSent()
        {
            // Quotes, a backslash, a newline and Turkish letters in the body, and a quote and
            // backslash in the password, all need escaping in the request and the reply.
            string body = "Çağrı \"alıntı\" C:\\yol\nİkinci satır: ğüşöı";
            string password = "pa\"ss\\ğ1";
            var files = new List<(string name, string mimeType, byte[] data)>
            {
                ("not.txt", "text/plain", Encoding.UTF8.GetBytes("Türkçe not")),
                ("veri.bin", "application/octet-stream", Enumerable.Range(0, 256).Select(i => (byte)i).ToArray())
            };

            string link = await QuarotoClient.EncryptAsync(body, files, password, "ali@example.com", 1);
            Assert.StartsWith(Support.ServerBase + "/view/", link);

            var (content, decrypted) = await QuarotoClient.DecryptAsync(Id(link), password);
            Assert.Equal(body, content);
            Assert.Equal(files.Select(f => (f.name, f.mimeType, f.data)), decrypted.Select(f => (f.Name, f.Type, f.Data)));

            // The same id a second time fails, because a message is deleted once it has been read.
            var again = await Assert.ThrowsAsync<Exception>(() => QuarotoClient.DecryptAsync(Id(link), password));
            Assert.Equal("Bağlantı bulunamadı veya daha önce görüntülenmiş.", again.Message);
        }

        [Fact]
        public async Task ServerRefusalsComeBackAsTheServersMessage()
        {
            string link = await QuarotoClient.EncryptAsync("gizli", NoFiles, "parola1");

            // A wrong password leaves the message on the server, but the call throws with the
            // server's error text.
            var wrong = await Assert.ThrowsAsync<Exception>(() => QuarotoClient.DecryptAsync(Id(link), "yanlis1"));
            Assert.Equal("Şifre yanlış.", wrong.Message);
            // An empty password is refused by the server, so the exception comes from the encrypt
            // call itself.
            var empty = await Assert.ThrowsAsync<Exception>(() => QuarotoClient.EncryptAsync("gizli", NoFiles, ""));
            Assert.Equal("Şifre boş olamaz.", empty.Message);
        }
    }
}
