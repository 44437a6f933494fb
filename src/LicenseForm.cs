/*
 * Runs a modal activation dialog that the license check opens when no usable key is stored. The
 * user types a key and presses the button or Enter. The key is written to the registry and then
 * checked by LicenseManager.Validate. On success the form closes with OK, which the caller uses as
 * its license flag. On failure the stored key is blanked and the reason's message is shown so
 * another key can be tried.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalviVik
{
    public class LicenseForm : Form
    {
        private TextBox txtKey;
        private Button btnActivate;
        private Label lblStatus;
        private Label lblInfo;

        public LicenseForm()
        {
            this.Text             = "Quaroto - Lisans Aktivasyonu";
            this.Size             = new Size(480, 260);
            this.StartPosition    = FormStartPosition.CenterScreen;
            this.FormBorderStyle  = FormBorderStyle.FixedDialog;
            this.MaximizeBox      = false;
            this.MinimizeBox      = false;
            this.BackColor        = Color.FromArgb(15, 23, 42);

            // Logo / Başlık
            var lblTitle = new Label
            {
                Text      = "Quaroto Güvenli Transfer",
                Font      = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(67, 186, 255),
                Location  = new Point(20, 20),
                Size      = new Size(440, 30)
            };

            lblInfo = new Label
            {
                Text      = "Bu yazılımı kullanmak için lisans anahtarınızı girin.\nAnahtar almak için: securetransfer.example",
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location  = new Point(20, 58),
                Size      = new Size(440, 40)
            };

            var lblKeyLabel = new Label
            {
                Text      = "Lisans Anahtarı:",
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location  = new Point(20, 110),
                Size      = new Size(120, 22)
            };

            // Typed text is converted to upper case in the box before DoActivate reads it.
            txtKey = new TextBox
            {
                Font            = new Font("Consolas", 11f),
                Location        = new Point(20, 132),
                Size            = new Size(320, 28),
                Text            = "",
                BackColor       = Color.FromArgb(30, 41, 59),
                ForeColor       = Color.White,
                BorderStyle     = BorderStyle.FixedSingle,
                CharacterCasing = CharacterCasing.Upper
            };
            // Pressing Enter in the key box takes the same path as clicking the button.
            txtKey.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) DoActivate();
            };

            btnActivate = new Button
            {
                Text      = "Etkinleştir",
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                Location  = new Point(350, 131),
                Size      = new Size(100, 30),
                BackColor = Color.FromArgb(67, 186, 255),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += (s, e) => DoActivate();

            lblStatus = new Label
            {
                Text      = "",
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(248, 113, 113),
                Location  = new Point(20, 170),
                Size      = new Size(440, 40)
            };

            this.Controls.AddRange(new Control[] { lblTitle, lblInfo, lblKeyLabel, txtKey, btnActivate, lblStatus });
        }

        private void DoActivate()
        {
            // Surrounding spaces are trimmed. A key made only of spaces is rejected without
            // touching the registry.
            string key = txtKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                lblStatus.Text = "Lisans anahtarı boş olamaz.";
                return;
            }

            // The check below runs on this UI thread and can take up to the HTTP timeout, so the
            // button is disabled meanwhile.
            btnActivate.Enabled = false;
            btnActivate.Text    = "Kontrol ediliyor...";
            lblStatus.Text      = "";

            // Anahtarı kaydet ve doğrula
            LicenseManager.SaveLicenseKey(key);
            // Validate reads the key back from the registry, which is why the key is saved before
            // this call.
            var result = LicenseManager.Validate();

            if (result.Valid)
            {
                lblStatus.ForeColor = Color.FromArgb(74, 222, 128);
                lblStatus.Text      = "Lisans doğrulandı! Devam ediliyor...";
                // Pauses the UI thread for 800 ms after the success text is set, and only then
                // closes the form.
                System.Threading.Thread.Sleep(800);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                // Blanking the key makes the next Validate return no_key. A later click or restart
                // then reopens this form without the invalid_key warning.
                LicenseManager.SaveLicenseKey("");
                lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
                lblStatus.Text      = LicenseManager.GetErrorMessage(result.Reason);
                btnActivate.Enabled = true;
                btnActivate.Text    = "Etkinleştir";
            }
        }
    }
}
