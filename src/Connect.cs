/*
 * Adds two Outlook ribbon buttons. The compose button replaces a draft's body and attachments with
 * a single link returned by a remote encryption call. The read button finds such a link in a
 * message, asks for a password and shows the decrypted content in a separate window. Outlook calls
 * OnConnection, which stores the application object in a static field, and then OnStartupComplete,
 * which runs the license check that sets the static license flag. Each button handler repeats that
 * check while the flag is false. It then blocks on the asynchronous client call through Task.Run,
 * so the ribbon callback stays synchronous.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;

namespace CalviVik
{
    /// <summary>
    /// Office finds the add-in by this GUID and ProgId. ComVisible with AutoDispatch exposes the
    /// public methods, so the ribbon onAction names in GetCustomUI can be resolved and invoked by
    /// name.
    /// </summary>
    [Guid("A7B3C2D1-4E5F-6A7B-8C9D-0E1F2A3B4C5D")]
    [ProgId("CalviVik.Connect")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// This is static so that the license check and both ribbon callbacks share one Outlook
        /// reference. It is null before OnConnection and after OnDisconnection, which is why the
        /// click handlers fall back to Marshal.GetActiveObject.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Application _app;
        /// <summary>
        /// Only CheckLicense sets this flag. Both click handlers refuse to act while it is false.
        /// </summary>
        private static bool _licenseValid = false;

        // ── IDTExtensibility2 ─────────────────────────────────────────────

        public void OnConnection(object Application, ext_ConnectMode ConnectMode,
            object AddInInst, ref Array custom)
        {
            // The host passes its Application object typed as object, so it is cast to the Outlook
            // interop type before it is stored.
            _app = (Microsoft.Office.Interop.Outlook.Application)Application;
        }

        /// <summary>
        /// Any warning or activation dialog raised by the check appears only after Outlook has
        /// finished starting.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            // Outlook tam açıldıktan sonra lisans kontrol et
            CheckLicense();
        }

        /// <summary>
        /// Turns a LicenseResult into the static flag. A valid result, including the offline grace
        /// case, sets it true. A no_key or invalid_key result opens the activation form, whose OK
        /// result becomes the flag. Any other reason leaves the flag false and shows the mapped
        /// message; for example, expired shows the expired text and offers no key entry.
        /// </summary>
        private static void CheckLicense()
        {
            // This call can block for up to the 10-second HTTP timeout set in CallApi.
            var result = LicenseManager.Validate();

            if (result.Valid)
            {
                _licenseValid = true;
                return;
            }

            // Lisans yok veya geçersizse aktivasyon formunu göster
            if (result.Reason == "no_key" || result.Reason == "invalid_key")
            {
                // An invalid_key result gets a warning first; no_key goes straight to the form.
                if (result.Reason == "invalid_key")
                    MessageBox.Show(
                        "Lisans anahtarı geçersiz. Lütfen doğru anahtarı girin.",
                        "Quaroto - Lisans",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);

                using (var form = new LicenseForm())
                {
                    // LicenseForm returns OK only after a key it saved has passed Validate.
                    _licenseValid = (form.ShowDialog() == DialogResult.OK);
                }
            }
            else
            {
                // Covers revoked, expired, max_devices, offline and any unknown or null reason.
                _licenseValid = false;
                MessageBox.Show(
                    LicenseManager.GetErrorMessage(result.Reason),
                    "Quaroto - Lisans Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// After this, the click handlers locate Outlook through GetActiveObject instead.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            _app = null;
        }

        public void OnAddInsUpdate(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        // ── IRibbonExtensibility ──────────────────────────────────────────

        public string GetCustomUI(string RibbonID)
        {
            // Returns the same ribbon XML for every RibbonID. Each onAction names a public method
            // of this class, so renaming OnEncryptClick or OnDecryptClick means editing this XML
            // too.
            return @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'>
              <ribbon>
                <tabs>
                  <tab idMso='TabNewMailMessage'>
                    <group id='QuarotoGroup' label='Güvenli Transfer'>
                      <button id='btnEncrypt'
                              label='Şifrele ve Hazırla'
                              screentip='Quaroto ile Şifrele'
                              supertip='Mail içeriğini ve eklerini şifreler, alıcıya güvenli link gönderir.'
                              size='large'
                              imageMso='ProtectDocument'
                              onAction='OnEncryptClick'/>
                    </group>
                  </tab>
                  <tab idMso='TabReadMailMessage'>
                    <group id='QuarotoReadGroup' label='Güvenli Transfer'>
                      <button id='btnDecrypt'
                              label='Güvenli Mesajı Oku'
                              screentip='Quaroto Mesajını Çöz'
                              supertip='Şifreli Quaroto mesajını Outlook içinde açar.'
                              size='large'
                              imageMso='ProtectDocument'
                              onAction='OnDecryptClick'/>
                    </group>
                  </tab>
                </tabs>
              </ribbon>
            </customUI>";
        }

        // ── ŞİFRELE ──────────────────────────────────────────────────────

        public void OnEncryptClick(IRibbonControl control)
        {
            // A failed check is retried on every click, so activating a key later does not require
            // restarting Outlook.
            if (!_licenseValid)
            {
                // Lisansı tekrar kontrol et
                CheckLicense();
                if (!_licenseValid) return;
            }
            try
            {
                // Outlook'un aktif inceleme penceresini bul
                var app = _app;
                // Errors from GetActiveObject are swallowed, and the null check below reports
                // them.
                if (app == null)
                {
                    try { app = (Microsoft.Office.Interop.Outlook.Application)Marshal.GetActiveObject("Outlook.Application"); }
                    catch { }
                }
                if (app == null)
                {
                    MessageBox.Show("Outlook bağlantısı kurulamadı.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Encryption works only on the item in the active inspector (the open compose
                // window), not on a selection in the explorer.
                var inspector = app.ActiveInspector();
                if (inspector == null)
                {
                    MessageBox.Show("Lütfen bir mail kompozisyon penceresi açın.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var mail = inspector.CurrentItem as MailItem;
                if (mail == null) return;

                // Outlook açıkken modal dialog aç
                string password;
                int expiresHours;
                using (var form = new SetPasswordForm())
                {
                    if (form.ShowDialog() != DialogResult.OK) return;
                    password = form.Password;
                    expiresHours = form.ExpiresHours;
                }

                // SetPasswordForm checks only length and match, so a password of six spaces gets
                // through it; this check rejects it.
                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Şifre boş olamaz.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Gönderen e-posta adresi
                string senderEmail = null;
                // Prefers the sending account's SMTP address and falls back to SentOnBehalfOfName.
                // A COM error leaves the sender null, and that null is passed to EncryptAsync.
                try { senderEmail = mail.SendUsingAccount?.SmtpAddress ?? mail.SentOnBehalfOfName; }
                catch { }

                // Body ve ekleri topla
                string body = mail.Body ?? string.Empty;

                // Each entry holds the file name, the MIME type from GetMimeType and the raw
                // bytes, in Outlook's attachment order.
                var files = new List<(string name, string mimeType, byte[] data)>();

                foreach (Attachment att in mail.Attachments)
                {
                    // Attachment bytes are obtained by saving a copy to the temp folder and
                    // reading it back. The finally block deletes the copy even when the read
                    // throws.
                    string tempPath = Path.Combine(Path.GetTempPath(), att.FileName);
                    try
                    {
                        att.SaveAsFile(tempPath);
                        files.Add((att.FileName, GetMimeType(att.FileName), File.ReadAllBytes(tempPath)));
                    }
                    finally
                    {
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                }

                // API'ye gönder
                string link;
                try
                {
                    // The UI thread waits while EncryptAsync runs on a pool thread. A failure
                    // returns before the draft is touched, so the body and attachments stay as
                    // they were.
                    link = Task.Run(() => QuarotoClient.EncryptAsync(body, files, password, senderEmail, expiresHours))
                               .GetAwaiter().GetResult();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Sunucu hatası:\n" + ex.Message, "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Body'yi HTML link ile değiştir
                mail.BodyFormat = OlBodyFormat.olFormatHTML;
                // The body is replaced only once a link exists, and the format is switched to HTML
                // before HTMLBody is assigned. Attachments are then deleted from the highest index
                // down, because the collection is 1-based and shifts on each removal; with 3
                // attachments the loop deletes 3, then 2, then 1.
                mail.HTMLBody = BuildEmailHtml(link);

                // Ekleri kaldır
                for (int i = mail.Attachments.Count; i >= 1; i--)
                    mail.Attachments[i].Delete();

                MessageBox.Show(
                    "Şifreleme tamamlandı!\n\nAlıcı linke tıklayıp şifreyi girerek içeriği görecek.\n" +
                    "Şifreyi alıcıya ayrı bir kanaldan (telefon, SMS) iletmeyi unutmayın.",
                    "Quaroto - Hazır", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                // Catches COM and file errors from any earlier step; steps already completed are
                // not undone.
                MessageBox.Show("Hata:\n" + ex.Message, "Quaroto",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── ŞİFRE ÇÖZ ────────────────────────────────────────────────────

        public void OnDecryptClick(IRibbonControl control)
        {
            if (!_licenseValid)
            {
                CheckLicense();
                if (!_licenseValid) return;
            }
            try
            {
                var app = _app;
                if (app == null)
                {
                    try { app = (Microsoft.Office.Interop.Outlook.Application)Marshal.GetActiveObject("Outlook.Application"); }
                    catch { }
                }
                if (app == null)
                {
                    MessageBox.Show("Outlook bağlantısı kurulamadı.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Seçili maili bul (Explorer veya Inspector)
                MailItem mail = null;
                var explorer = app.ActiveExplorer();
                // When Selection is null, the lifted comparison gives false. The first selected
                // item wins, since Selection is 1-based, and the inspector is tried only when that
                // item is not a mail.
                if (explorer != null && explorer.Selection?.Count > 0)
                    mail = explorer.Selection[1] as MailItem;

                if (mail == null)
                {
                    var inspector = app.ActiveInspector();
                    if (inspector != null) mail = inspector.CurrentItem as MailItem;
                }

                if (mail == null)
                {
                    MessageBox.Show("Lütfen bir mail seçin.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string body = mail.Body ?? string.Empty;

                // Link'ten ID çıkar
                string id = ExtractQuarotoId(body);
                // The HTML body is searched only when the plain body has no id. This finds a link
                // that exists only in markup, such as the href written by BuildEmailHtml.
                if (string.IsNullOrEmpty(id))
                {
                    // HTML body'de de ara
                    string htmlBody = mail.HTMLBody ?? string.Empty;
                    id = ExtractQuarotoId(htmlBody);
                }
                if (string.IsNullOrEmpty(id))
                {
                    MessageBox.Show("Bu mailde Quaroto güvenli linki bulunamadı.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Modal şifre formu
                string password;
                // The encryption form is reused here. The user enters the password twice under the
                // same 6-character rule, and the hours value is ignored.
                using (var form = new SetPasswordForm())
                {
                    if (form.ShowDialog() != DialogResult.OK) return;
                    password = form.Password;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Şifre boş olamaz.", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // API'den şifreli payload al, çöz
                string decodedBody;
                List<DecryptedFile> files;
                // The returned tuple is deconstructed into the two locals. Any exception is shown,
                // and no window opens.
                try
                {
                    (decodedBody, files) = Task.Run(() => QuarotoClient.DecryptAsync(id, password))
                                               .GetAwaiter().GetResult();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Şifre çözme hatası:\n" + ex.Message, "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Yanıtla callback (UI thread'de çalışacak)
                System.Action replyAction = () =>
                {
                    // The result form receives only this delegate, so it can open a reply to the
                    // original message without knowing about MailItem. COM errors are shown here
                    // rather than reaching the form's click handler.
                    try
                    {
                        var reply = mail.Reply();
                        reply.Display();
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show("Yanıt penceresi açılamadı:\n" + ex.Message, "Quaroto",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };

                // Outlook açıkken doğrudan göster (MessageBox yerine)
                var decryptForm = new DecryptedMessageForm(decodedBody, files, replyAction);
                // Show returns at once, so this handler ends while the window stays open until the
                // user closes it.
                decryptForm.Show(); // modal değil — Outlook penceresini bloklamaz
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Hata:\n" + ex.Message, "Quaroto",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── Yardımcı metodlar ─────────────────────────────────────────────

        private string ExtractQuarotoId(string text)
        {
            // /view/XXXXX formatını bul
            const string marker = "/view/";
            // Only the first marker occurrence is used, and letters, digits, hyphens and
            // underscores are read after it. For example, 'see /view/abc_12-X?x=1' yields
            // abc_12-X, stopping at the question mark, while '/view/abc12' yields null because
            // five characters is too short.
            int idx = text.IndexOf(marker);
            if (idx < 0) return null;

            int start = idx + marker.Length;
            int end = start;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '-' || text[end] == '_'))
                end++;

            string id = text.Substring(start, end - start);
            // Uzunluk kontrolü (en az 6 karakter)
            return id.Length > 5 ? id : null;
        }

        private string GetMimeType(string fileName)
        {
            // The extension is lower-cased first, so 'Report.PDF' gives application/pdf. A missing
            // or unlisted extension gives application/octet-stream.
            switch (System.IO.Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".pdf": return "application/pdf";
                case ".doc": return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".zip": return "application/zip";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        private string BuildEmailHtml(string link)
        {
            // Only {link} is interpolated, into the anchor's href. Attributes use single quotes
            // and the inline styles contain no braces, so the interpolated verbatim string needs
            // no escaping.
            return $@"<html>
<head><meta charset='utf-8'></head>
<body style='font-family:Arial,sans-serif;color:#333;margin:0;padding:20px;'>
  <div style='border:2px solid #43BAFF;border-radius:10px;padding:24px;max-width:500px;'>
    <p style='font-size:16px;font-weight:bold;margin:0 0 12px 0;'>Bu mesaj güvenli olarak şifrelenmiştir.</p>
    <p style='margin:0 0 20px 0;color:#555;'>İçeriği okumak için aşağıdaki butona tıklayın ve size ayrıca iletilen şifreyi girin.</p>
    <a href='{link}' style='display:inline-block;background:#43BAFF;color:white;padding:12px 24px;
       text-decoration:none;border-radius:6px;font-weight:bold;font-size:14px;'>Güvenli Mesajı Aç</a>
    <p style='font-size:11px;color:#aaa;margin:16px 0 0 0;'>
      Bu bağlantı yalnızca bir kez görüntülenebilir. &nbsp;|&nbsp; Quaroto Güvenli Transfer
    </p>
  </div>
</body>
</html>";
        }
    }
}
