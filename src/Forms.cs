/*
 * Provides two dialogs built entirely in code for the ribbon handlers. The password dialog
 * collects a password, a confirmation and a link lifetime in hours, validates them when OK is
 * clicked, and publishes the values through read-only properties just before it sets DialogResult
 * to OK. The result window shows a decrypted body and the attachment names. It offers three
 * actions: closing and running a caller-supplied reply delegate, opening a new Outlook mail
 * containing the body, and writing the attachment bytes into a chosen folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalviVik
{
    // ═══════════════════════════════════════════════════════
    // Şifreleme — şifre + süre sor
    // ═══════════════════════════════════════════════════════
    public class SetPasswordForm : Form
    {
        /// <summary>
        /// These are fields so the OK handler, which runs after construction, can read the
        /// controls.
        /// </summary>
        private TextBox txtPassword;
        private TextBox txtPasswordConfirm;
        private NumericUpDown nudHours;
        private Label lblError;

        /// <summary>
        /// Set only by the OK handler after validation. They stay null and 0 when the dialog is
        /// cancelled.
        /// </summary>
        public string Password    { get; private set; }
        public int    ExpiresHours { get; private set; }

        public SetPasswordForm()
        {
            this.Text            = "Quaroto - Şifre Belirle";
            this.Size            = new System.Drawing.Size(380, 280);
            this.StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;
            this.BackColor       = System.Drawing.Color.FromArgb(15, 23, 42);

            var font  = new System.Drawing.Font("Segoe UI", 10f);
            var fontB = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);

            // Local helper functions build a label or a masked text box at x=20, so each row
            // differs only in its y value.
            System.Windows.Forms.Label Label(string text, int y) => new System.Windows.Forms.Label
            { Text = text, Font = font, ForeColor = System.Drawing.Color.FromArgb(226, 232, 240),
              Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(330, 22) };

            System.Windows.Forms.TextBox PassBox(int y) => new System.Windows.Forms.TextBox
            { UseSystemPasswordChar = true, Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(330, 26),
              BackColor = System.Drawing.Color.FromArgb(30, 41, 59), ForeColor = System.Drawing.Color.White,
              BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };

            // The OK handler writes its validation messages here, below the confirmation box at
            // y=158.
            lblError = new System.Windows.Forms.Label
            { Text = "", Font = font, ForeColor = System.Drawing.Color.FromArgb(248, 113, 113),
              Location = new System.Drawing.Point(20, 195), Size = new System.Drawing.Size(330, 20) };

            var btnOk = new System.Windows.Forms.Button
            { Text = "Şifrele ve Gönder", Font = fontB, Location = new System.Drawing.Point(20, 215), Size = new System.Drawing.Size(155, 36),
              BackColor = System.Drawing.Color.FromArgb(34, 197, 94), ForeColor = System.Drawing.Color.Black,
              FlatStyle = System.Windows.Forms.FlatStyle.Flat, Cursor = System.Windows.Forms.Cursors.Hand };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new System.Windows.Forms.Button
            { Text = "İptal", Font = font, Location = new System.Drawing.Point(193, 215), Size = new System.Drawing.Size(80, 36),
              BackColor = System.Drawing.Color.FromArgb(51, 65, 85), ForeColor = System.Drawing.Color.FromArgb(148, 163, 184),
              FlatStyle = System.Windows.Forms.FlatStyle.Flat, Cursor = System.Windows.Forms.Cursors.Hand };
            btnCancel.FlatAppearance.BorderSize = 0;

            // Şifre strength göstergesi
            var lblStrength = new System.Windows.Forms.Label
            { Text = "", Font = new System.Drawing.Font("Segoe UI", 8.5f), Location = new System.Drawing.Point(20, 114), Size = new System.Drawing.Size(330, 18) };

            txtPassword = PassBox(94);
            // The strength label is recomputed on every keystroke, and an empty box clears it.
            txtPassword.TextChanged += (s, e) =>
            {
                string pass = txtPassword.Text;
                if (string.IsNullOrEmpty(pass))
                { lblStrength.Text = ""; return; }

                // Scores one point for each length threshold reached (6, 10, 14 and 18) and one
                // point for each character class present. For example, 'Abc12345' has length 8 (1
                // point) plus upper, lower and digit (3 points), for 4 in total, which shows as
                // medium.
                int score = 0;
                if (pass.Length >= 6) score++;
                if (pass.Length >= 10) score++;
                if (pass.Length >= 14) score++;
                if (pass.Length >= 18) score++;
                bool hasUpper = pass.Any(char.IsUpper);
                bool hasLower = pass.Any(char.IsLower);
                bool hasDigit = pass.Any(char.IsDigit);
                // Any character that is not a letter or digit counts as special, including a
                // space.
                bool hasSpecial = pass.Any(c => !char.IsLetterOrDigit(c));
                if (hasUpper) score++;
                if (hasLower) score++;
                if (hasDigit) score++;
                if (hasSpecial) score++;

                // The bands are: 3 or less is weak, 4 to 6 is medium, and up to 8 is strong.
                if (score <= 3)
                { lblStrength.Text = "ZAYIF - kisa veya basit desen"; lblStrength.ForeColor = System.Drawing.Color.FromArgb(239, 68, 68); }
                else if (score <= 6)
                { lblStrength.Text = "ORTA - daha uzun ve karisik deneyin"; lblStrength.ForeColor = System.Drawing.Color.FromArgb(251, 191, 36); }
                else if (score <= 8)
                { lblStrength.Text = "GUCLU"; lblStrength.ForeColor = System.Drawing.Color.FromArgb(74, 222, 128); }
                else
                { lblStrength.Text = "COK GUCLU"; lblStrength.ForeColor = System.Drawing.Color.FromArgb(16, 185, 129); }
            };

            // txtPasswordConfirm and nudHours are assigned inside this array initializer. The
            // hours row sits at y=8, above the password rows, even though it is listed after them.
            // Value 24 is set before Minimum and Maximum, which works because 24 lies within the
            // control's default 0 to 100 range; the final range is 1 to 720.
            this.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                Label("Gonderi Şifresi:", 72), txtPassword, lblStrength,
                Label("Şifre Tekrar:", 136), txtPasswordConfirm = PassBox(158),
                Label("Link Gecerlilik Suresi (saat):",  8), nudHours = new System.Windows.Forms.NumericUpDown
                { Location = new System.Drawing.Point(240, 10), Size = new System.Drawing.Size(80, 22), Value = 24, Minimum = 1, Maximum = 720,
                  BackColor = System.Drawing.Color.FromArgb(30, 41, 59), ForeColor = System.Drawing.Color.White },
                btnOk, btnCancel, lblError
            });
            // Süre kutusu, üstüne taşan etiketin önünde dursun
            nudHours.BringToFront();

            // Checks run in order: empty, shorter than 6, then mismatch. The first failure is
            // shown and the dialog stays open. Only when every check passes are the properties
            // filled and DialogResult set to OK, which ShowDialog then returns.
            btnOk.Click += (s, e) =>
            {
                string p1 = txtPassword.Text;
                string p2 = txtPasswordConfirm.Text;

                if (string.IsNullOrEmpty(p1))
                { lblError.Text = "Lutfen sifre girin."; return; }

                if (p1.Length < 6)
                { lblError.Text = "Sifre en az 6 karakter olmali."; return; }

                if (p1 != p2)
                { lblError.Text = "Sifreler eşleşmedi. Tekrar kontrol edin."; return; }

                Password = p1;
                ExpiresHours = (int)nudHours.Value;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            // Closing without setting DialogResult makes ShowDialog return Cancel, and the
            // properties stay unset.
            btnCancel.Click += (s, e) => this.Close();
        }
    }

    // ═══════════════════════════════════════════════════════
    // Şifre çözülmüş mesajı inceleme formu — 3 seçenek
    // ═══════════════════════════════════════════════════════
    public class DecryptedMessageForm : Form
    {
        /// <summary>
        /// A null or empty file list hides the list and its heading and disables the save button.
        /// The reply delegate lets this form start a reply without holding the original message.
        /// </summary>
        public DecryptedMessageForm(string body, List<DecryptedFile> files, Action replyAction)
        {
            this.Text            = "Quaroto - Çözülmüş Mesaj";
            this.Size            = new System.Drawing.Size(560, 560);
            this.StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.MinimumSize     = new System.Drawing.Size(400, 300);
            this.BackColor       = System.Drawing.Color.FromArgb(15, 23, 42);
            // TopMost keeps this non-modal window above Outlook while the user keeps working
            // there.
            this.TopMost         = true;

            // Logo + Başlık
            var lblTitle = new System.Windows.Forms.Label
            {
                Text      = "Quaroto  |  Güvenli Mesaj",
                Font      = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(67, 186, 255),
                Dock      = System.Windows.Forms.DockStyle.Top,
                Height    = 42,
                Padding   = new System.Windows.Forms.Padding(14, 0, 0, 0),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };

            // Ayırıcı çizgi
            var divider = new System.Windows.Forms.Panel
            {
                Dock      = System.Windows.Forms.DockStyle.Top,
                Height    = 1,
                BackColor = System.Drawing.Color.FromArgb(30, 58, 138)
            };

            // Body metin alanı
            var txtBody = new System.Windows.Forms.TextBox
            {
                Text          = body,
                Multiline     = true,
                ReadOnly      = true,
                Dock          = System.Windows.Forms.DockStyle.Top,
                Height        = 300,
                Font          = new System.Drawing.Font("Consolas", 10f),
                BackColor     = System.Drawing.Color.FromArgb(20, 30, 50),
                ForeColor     = System.Drawing.Color.FromArgb(226, 232, 240),
                BorderStyle   = System.Windows.Forms.BorderStyle.None,
                ScrollBars    = System.Windows.Forms.ScrollBars.Both,
                WordWrap      = true
            };

            // Ekler ListBox
            var lstFiles = new System.Windows.Forms.ListBox
            {
                Dock        = System.Windows.Forms.DockStyle.Top,
                Height      = 100,
                Font        = new System.Drawing.Font("Segoe UI", 9f),
                BackColor   = System.Drawing.Color.FromArgb(20, 30, 50),
                ForeColor   = System.Drawing.Color.FromArgb(226, 232, 240),
                BorderStyle = System.Windows.Forms.BorderStyle.None
            };
            // Only the names are listed; the bytes remain in the files list captured by the save
            // handler.
            if (files != null)
                foreach (var f in files)
                    lstFiles.Items.Add(f.Name);
            lstFiles.Visible = files != null && files.Count > 0;

            // Alt buton çubuğu
            var btnPanel = new System.Windows.Forms.Panel
            {
                Dock      = System.Windows.Forms.DockStyle.Bottom,
                Height    = 54,
                BackColor = System.Drawing.Color.FromArgb(10, 18, 35),
                Padding   = new System.Windows.Forms.Padding(8)
            };

            // Buttons use absolute positions inside the bottom panel, at x=8, 138 and 278 from
            // left to right.
            var btnReply = new System.Windows.Forms.Button
            {
                Text      = "Yanıt Ver",
                Font      = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                Location  = new System.Drawing.Point(8, 9),
                Size      = new System.Drawing.Size(120, 34),
                BackColor = System.Drawing.Color.FromArgb(34, 197, 94),
                ForeColor = System.Drawing.Color.Black,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor    = System.Windows.Forms.Cursors.Hand
            };
            btnReply.FlatAppearance.BorderSize = 0;

            var btnForward = new System.Windows.Forms.Button
            {
                Text      = "Arkadaşa Ilt",
                Font      = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                Location  = new System.Drawing.Point(138, 9),
                Size      = new System.Drawing.Size(130, 34),
                BackColor = System.Drawing.Color.FromArgb(59, 130, 246),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor    = System.Windows.Forms.Cursors.Hand
            };
            btnForward.FlatAppearance.BorderSize = 0;

            var btnSaveAtt = new System.Windows.Forms.Button
            {
                Text      = "Eki Masaüstüne Kaydet",
                Font      = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                Location  = new System.Drawing.Point(278, 9),
                Size      = new System.Drawing.Size(250, 34),
                BackColor = System.Drawing.Color.FromArgb(67, 186, 255),
                ForeColor = System.Drawing.Color.Black,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor    = System.Windows.Forms.Cursors.Hand,
                Enabled   = files != null && files.Count > 0
            };
            btnSaveAtt.FlatAppearance.BorderSize = 0;

            btnPanel.Controls.Add(btnReply);
            btnPanel.Controls.Add(btnForward);
            btnPanel.Controls.Add(btnSaveAtt);

            // Yanıtla: formu kapat ve Outlook yanıt penceresini aç
            btnReply.Click += (s, e) => {
                // The form closes before the delegate runs, so the reply opens with this window
                // already gone. A null delegate is skipped.
                this.Close();
                replyAction?.Invoke();
            };

            // Arkadaşa İlet: yeni mail penceresi (Outlook'un kendi Forward'ı header ekleyebilir)
            btnForward.Click += (s, e) => {
                // Creates the item by late-bound InvokeMember on the running Outlook instance and
                // then casts it to MailItem. Any COM error, including Outlook not being found, is
                // shown in a message box.
                try
                {
                    var app  = System.Runtime.InteropServices.Marshal.GetActiveObject("Outlook.Application");
                    var type = app.GetType();
                    var item = type.InvokeMember("CreateItem",
                        System.Reflection.BindingFlags.InvokeMethod, null, app,
                        new object[] { Microsoft.Office.Interop.Outlook.OlItemType.olMailItem });

                    var mail = (Microsoft.Office.Interop.Outlook.MailItem)item;

                    // Subject'i tamamen sil — Outlook boş tutar, kullanıcı yazar
                    mail.Subject = "";
                    // HTML formatı body ile uyumlu olmalı
                    mail.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML;
                    mail.Body = body;

                    // Display only opens the draft for the user to address and send; nothing is
                    // sent here.
                    mail.Display();
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("İletme penceresi açılamadı:\n" + ex.Message,
                        "Quaroto", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            };

            // Eki kaydet
            btnSaveAtt.Click += (s, e) => {
                // Ignores a click if no files are present; the button is also disabled in that
                // case.
                if (files == null || files.Count == 0) return;
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    int saved;
                    // ExportFiles throws on the first failed write. Files written before that stay
                    // on disk, and no count is shown.
                    try { saved = ExportFiles(files, dlg.SelectedPath); }
                    catch (System.Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Kaydetme hatası:\n" + ex.Message,
                            "Quaroto", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }
                    System.Windows.Forms.MessageBox.Show(
                        saved + " dosya kaydedildi:\n" + dlg.SelectedPath,
                        "Quaroto", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
            };

            // UI'ı ekle
            this.Controls.Add(txtBody);
            this.Controls.Add(divider);
            if (files != null && files.Count > 0)
            {
                this.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = "Ekli Dosyalar:", ForeColor = System.Drawing.Color.FromArgb(148,163,184),
                    Font = new System.Drawing.Font("Segoe UI", 8.5f),
                    Dock = System.Windows.Forms.DockStyle.Top, Height = 18,
                    Padding = new System.Windows.Forms.Padding(14,0,0,0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                });
                this.Controls.Add(lstFiles);
            }
            // Top-docked controls are laid out from the last added to the first, so the later a
            // control is added the higher it sits. The title is added last among them and lands at
            // the very top, while the body, added first, sits lowest.
            this.Controls.Add(lblTitle);
            this.Controls.Add(btnPanel);
        }

        // Yazılan dosya sayısını döner; boş veya adı kullanılamayan ekler atlanır
        private int ExportFiles(List<DecryptedFile> files, string folder)
        {
            int saved = 0;
            // The folder becomes a full path ending in one separator, so the prefix test below
            // cannot match a sibling folder. With a base of C:\Out\, a target inside C:\Out2 fails
            // the test.
            string baseDir = System.IO.Path.GetFullPath(folder);
            if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseDir += System.IO.Path.DirectorySeparatorChar;

            foreach (var f in files)
            {
                if (f.Data == null || f.Data.Length == 0) continue;
                // GetFileName drops any directory part, so 'a\b\c.txt' is written as c.txt. A null
                // name, or one ending in a separator, becomes empty and is skipped.
                string name = System.IO.Path.GetFileName(f.Name ?? string.Empty);
                if (string.IsNullOrEmpty(name)) continue;
                string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, name));
                // Skips any target whose resolved path lies outside the chosen folder; the
                // comparison ignores case.
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                // An existing file with the same name is overwritten, so two attachments sharing a
                // name leave only the later one.
                File.WriteAllBytes(target, f.Data);
                saved++;
            }
            return saved;
        }
    }
}
