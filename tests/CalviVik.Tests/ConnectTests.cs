using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace CalviVik.Tests
{
    // The jobs as Outlook runs them: the add-in connected to the stand-in Outlook objects, the local
    // server behind it, and each dialog answered as a user would.
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// A small PDF-like payload whose extension lets the tests check the MIME type the add-in
        /// sends for a .pdf file.
        /// </summary>
        private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4 teklif");
        /// <summary>
        /// Every byte value from 0 to 255 once, so any text re-encoding of attachment data on the
        /// way through would change the bytes and fail the comparison.
        /// </summary>
        private static readonly byte[] Binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

        /// <summary>
        /// xUnit disposes each test's instance after the test, so windows left open by one test are
        /// closed before the next one; the later `.Single()` lookups of open forms depend on this.
        /// </summary>
        public void Dispose() => Support.OpenForms().ForEach(f => f.Close());

        /// <summary>
        /// Runs the async client on a pool thread and blocks on it, so the continuations of its
        /// awaits never need this blocked test thread to resume.
        /// </summary>
        private static string Encrypt(string body, string password, params (string name, string mimeType, byte[] data)[] files) =>
            Task.Run(() => QuarotoClient.EncryptAsync(body, files.ToList(), password)).GetAwaiter().GetResult();

        /// <summary>
        /// One list can serve several message boxes, so messages[0], messages[1] and so on follow
        /// the order in which the dialogs were shown.
        /// </summary>
        private static Action<Form> Read(List<string> messages) => box =>
        {
            messages.Add(Support.MessageText(box));
            box.Close();
        };

        [Fact]
        public void StartWithoutAKeyAsksForOneAndARefusedKeyKeepsTheButtonsLocked()
        {
            // Clears any key left in the registry so the add-in starts without a licence and shows
            // the activation form.
            Support.ClearRegistry();
            var mail = Support.Mail("Merhaba", ("teklif.pdf", Pdf));
            var addIn = Support.Connect(mail, mail, licensed: false);
            var statuses = new List<string>();
            string keptKey = null;
            Array custom = new object[0];

            // The first click has an empty key field; the second sends a key that the local server
            // refuses. Reading the stored key afterwards checks whether a refused key was kept.
            Support.Answering(() => addIn.OnStartupComplete(ref custom), ("Quaroto - Lisans Aktivasyonu", form =>
            {
                var activate = Support.Find<Button>(form, "Etkinleştir");
                activate.PerformClick();
                statuses.Add(Support.Field<Label>(form, "lblStatus").Text);
                Support.Field<TextBox>(form, "txtKey").Text = "ABCD-1234";
                activate.PerformClick();
                statuses.Add(Support.Field<Label>(form, "lblStatus").Text);
                keptKey = LicenseManager.GetLicenseKey();
                form.Close();
            }));
            Assert.Equal(new[] { "Lisans anahtarı boş olamaz.", LicenseManager.GetErrorMessage("invalid_key") }, statuses);
            // An empty string, not the typed key, shows that a refused activation stores nothing.
            Assert.Equal("", keptKey);

            // While unlicensed, the encrypt button opens the activation form again instead of the
            // password form. Closing it must leave the body, HTML body and the one attachment as
            // they were.
            Support.Answering(() => addIn.OnEncryptClick(null), ("Quaroto - Lisans Aktivasyonu", form => form.Close()));
            Assert.Equal("Merhaba", mail.Body);
            Assert.Null(mail.HTMLBody);
            Assert.Equal(1, mail.Attachments.Count);
            // Cleared again so later tests that expect a licence don't inherit this test's state.
            Support.ClearRegistry();
        }

        [Fact]
        public void EncryptLeavesOnlyTheLinkThatOpensTheBodyAndAttachments()
        {
            // The body has a newline and non-ASCII characters, so the round trip also checks text
            // encoding and escaping.
            var mail = Support.Mail("Gizli teklif: 1.000 ₺\nSaygılarımla", ("teklif.pdf", Pdf), ("veri.bin", Binary));
            var addIn = Support.Connect(mail, null);

            // The password form gets the same password twice so it accepts, then the ready dialog
            // is closed.
            Support.Answering(() => addIn.OnEncryptClick(null),
                ("Quaroto - Şifre Belirle", form => Support.SetPassword(form, "parola1", "parola1")),
                ("Quaroto - Hazır", form => form.Close()));

            Assert.Equal(OlBodyFormat.olFormatHTML, mail.BodyFormat);
            Assert.Equal(0, mail.Attachments.Count);
            // Takes the id from the link in the new HTML body: the base address, then /view/, then
            // word characters or dashes up to a closing single quote.
            string id = Regex.Match(mail.HTMLBody, Regex.Escape(Support.ServerBase + "/view/") + "([\\w-]+)'").Groups[1].Value;
            var (content, files) = Task.Run(() => QuarotoClient.DecryptAsync(id, "parola1")).GetAwaiter().GetResult();
            Assert.Equal("Gizli teklif: 1.000 ₺\nSaygılarımla", content);
            // Besides the names and bytes, the expected types show that each file's MIME type
            // follows its extension, .pdf to application/pdf and .bin to application/octet-stream.
            Assert.Equal(new[] { ("teklif.pdf", "application/pdf", Pdf), ("veri.bin", "application/octet-stream", Binary) },
                         files.Select(f => (f.Name, f.Type, f.Data)));
        }

        [Fact]
        public void PasswordFormStaysOpenUntilItsChecksPass()
        {
            var mail = Support.Mail("Metin");
            var addIn = Support.Connect(mail, null);
            var errors = new List<string>();

            Support.Answering(() => addIn.OnEncryptClick(null), ("Quaroto - Şifre Belirle", form =>
            {
                // Three rejected inputs in turn: empty, 4 characters (under the 6 needed), and two
                // passwords that differ. After each one the form must still have DialogResult None
                // and show the matching error.
                foreach (var (password, again) in new[] { ("", ""), ("kisa", "kisa"), ("parola1", "parola2") })
                {
                    Support.SetPassword(form, password, again);
                    errors.Add(form.DialogResult + ": " + Support.Field<Label>(form, "lblError").Text);
                }
                Support.Find<Button>(form, "İptal").PerformClick();
            }));

            Assert.Equal(new[] { "None: Lutfen sifre girin.", "None: Sifre en az 6 karakter olmali.",
                                 "None: Sifreler eşleşmedi. Tekrar kontrol edin." }, errors);
            // Cancelling the form must leave the mail untouched.
            Assert.Equal("Metin", mail.Body);
            Assert.Null(mail.HTMLBody);
        }

        [Fact]
        public void EncryptWithoutComposeWindowOrServerWarnsAndLeavesTheMail()
        {
            var messages = new List<string>();
            // With no open mail window, the add-in only warns.
            Support.Answering(() => Support.Connect(null, null).OnEncryptClick(null), ("Quaroto", Read(messages)));

            var mail = Support.Mail("Metin", ("teklif.pdf", Pdf));
            var addIn = Support.Connect(mail, null);
            // Points the add-in at a free local port where nothing listens, so the encryption
            // request fails. The finally block restores the address even if the assertions inside
            // fail, so later tests reach the server again.
            Environment.SetEnvironmentVariable("TRANSFER_API_BASE", "http://127.0.0.1:" + Support.FreePort());
            try
            {
                Support.Answering(() => addIn.OnEncryptClick(null),
                    ("Quaroto - Şifre Belirle", form => Support.SetPassword(form, "parola1", "parola1")),
                    ("Quaroto", Read(messages)));
            }
            finally { Environment.SetEnvironmentVariable("TRANSFER_API_BASE", Support.ServerBase); }

            Assert.Equal("Lütfen bir mail kompozisyon penceresi açın.", messages[0]);
            // The failed request gives a message starting with the server-error prefix and a line
            // break; the rest depends on the exception.
            Assert.StartsWith("Sunucu hatası:\n", messages[1]);
            Assert.Equal("Metin", mail.Body);
            Assert.Null(mail.HTMLBody);
            Assert.Equal(1, mail.Attachments.Count);
        }

        [Fact]
        public void DecryptShowsTheMessageWhoseFilesCanBeSavedAndAnswered()
        {
            // The link is made directly with the client, so this test covers only the decrypt
            // path.
            string link = Encrypt("Merhaba Ayşe,\nteklif ektedir.", "parola1", ("teklif.pdf", "application/pdf", Pdf), ("veri.bin", "application/octet-stream", Binary));
            var mail = new MailItem { Subject = "Teklif", SenderEmailAddress = "ali@example.com", Body = "Güvenli mesaj: " + link };
            // The mail is only the main window's selection, with no mail window open, so
            // decrypting must find it through the selection.
            var addIn = Support.Connect(null, mail);

            Support.Answering(() => addIn.OnDecryptClick(null),
                ("Quaroto - Şifre Belirle", form => Support.SetPassword(form, "parola1", "parola1")));

            // Decrypting with the right password opens exactly one message window, whose only text
            // box and list box hold the body and the file names.
            var window = Support.OpenForms().OfType<DecryptedMessageForm>().Single();
            Assert.Equal("Merhaba Ayşe,\nteklif ektedir.", Support.All(window).OfType<TextBox>().Single().Text);
            Assert.Equal(new[] { "teklif.pdf", "veri.bin" }, Support.All(window).OfType<ListBox>().Single().Items.Cast<string>());

            var messages = new List<string>();
            void SaveInto(string folder) =>
                Support.Answering(() => Support.Find<Button>(window, "Eki Masaüstüne Kaydet").PerformClick(),
                    ("Browse For Folder", dialog =>
                    {
                        // Picks the target folder and accepts the folder dialog, as a user would.
                        Support.Field<FolderBrowserDialog>(dialog, "owner").SelectedPath = folder;
                        dialog.DialogResult = DialogResult.OK;
                    }),
                    ("Quaroto", Read(messages)));
            // A folder that already holds a folder of an attachment's name can't take the file.
            string taken = Support.NewFolder();
            Directory.CreateDirectory(Path.Combine(taken, "teklif.pdf"));
            SaveInto(taken);
            string folder = Support.NewFolder();
            SaveInto(folder);
            // The first save, into the folder that already holds a directory named teklif.pdf,
            // fails with the save-error prefix. The second save writes both files byte for byte
            // and reports the count and the folder.
            Assert.StartsWith("Kaydetme hatası:\n", messages[0]);
            Assert.Equal(Pdf, File.ReadAllBytes(Path.Combine(folder, "teklif.pdf")));
            Assert.Equal(Binary, File.ReadAllBytes(Path.Combine(folder, "veri.bin")));
            Assert.Equal("2 dosya kaydedildi:\n" + folder, messages[1]);

            // Reply closes the message window and opens a new mail window whose item is the reply,
            // addressed to the sender with "RE: " before the subject.
            Support.Find<Button>(window, "Yanıt Ver").PerformClick();
            Assert.True(window.IsDisposed);
            var reply = (MailItem)Support.OpenForms().OfType<Inspector>().Single().CurrentItem;
            Assert.Equal("ali@example.com", reply.To);
            Assert.Equal("RE: Teklif", reply.Subject);
        }

        [Fact]
        public void DecryptWarnsWithoutAMailALinkOrTheRightPassword()
        {
            var messages = new List<string>();
            // Two early failures: no mail selected at all, then a selected mail whose body has no
            // link.
            Support.Answering(() => Support.Connect(null, null).OnDecryptClick(null), ("Quaroto", Read(messages)));
            Support.Answering(() => Support.Connect(null, new MailItem { Body = "Linksiz mail" }).OnDecryptClick(null),
                ("Quaroto", Read(messages)));

            string link = Encrypt("gizli", "parola1");
            // The link sits only in an HTML href, so the add-in must look in the HTML body when
            // the format is HTML.
            var mail = new MailItem { BodyFormat = OlBodyFormat.olFormatHTML, HTMLBody = "<a href='" + link + "'>Aç</a>" };
            Support.Answering(() => Support.Connect(mail, null).OnDecryptClick(null),
                ("Quaroto - Şifre Belirle", form => Support.SetPassword(form, "yanlis1", "yanlis1")),
                ("Quaroto", Read(messages)));

            // A wrong password reaches the server, and its own error text comes back after the
            // decrypt-error prefix and a line break.
            Assert.Equal(new[] { "Lütfen bir mail seçin.", "Bu mailde Quaroto güvenli linki bulunamadı.",
                                 "Şifre çözme hatası:\nŞifre yanlış." }, messages);
            // None of the three failures may open a message window.
            Assert.Empty(Support.OpenForms().OfType<DecryptedMessageForm>());
        }
    }
}
