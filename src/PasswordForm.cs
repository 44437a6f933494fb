/*
 * Asks for a password and a link lifetime before encryption, as a modal dialog whose controls are
 * all built in the constructor. The OK and Cancel buttons carry `DialogResult` values, so clicking
 * either closes the dialog with that result. `AcceptButton` and `CancelButton` map Enter and
 * Escape to the same results. After `ShowDialog` returns, the caller reads `Password` and
 * `ExpiresHours`, which are computed live from the text box and combo box.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalviVik
{
    public class PasswordForm : Form
    {
        private TextBox txtPassword;
        private ComboBox cmbExpiry;
        private Button btnOk;
        private Button btnCancel;
        private IContainer components;

        /// <summary>
        /// Reads straight from the text box, so it reflects whatever was typed when the dialog
        /// closed.
        /// </summary>
        public string Password => txtPassword.Text;

        /// <summary>
        /// Computed on every read from the current combo selection through `GetExpiresHours`.
        /// </summary>
        public int ExpiresHours => GetExpiresHours();

        public PasswordForm()
        {
            this.Text = "Quaroto - Güvenli Şifreleme";
            this.ClientSize = new Size(440, 340);
            this.StartPosition = FormStartPosition.CenterScreen;
            // A fixed border with no maximize or minimize box keeps the hand-placed layout at
            // 440x340.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(15, 23, 42);

            // Header
            var headerPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(440, 70),
                BackColor = Color.FromArgb(20, 32, 60)
            };
            // Uses an emoji font so the lock glyph renders in colour rather than as a box.
            var lblIcon = new Label
            {
                Text = "🔐",
                Font = new Font("Segoe UI Emoji", 22f),
                Location = new Point(14, 10),
                Size = new Size(46, 46),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var lblTitle = new Label
            {
                Text = "Quaroto Güvenli Şifreleme",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(67, 186, 255),
                Location = new Point(66, 10),
                Size = new Size(360, 26)
            };
            var lblSub = new Label
            {
                Text = "Mail içeriği ve ekler şifrelenecek",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(68, 38),
                Size = new Size(340, 18)
            };
            // The header children are positioned relative to `headerPanel`, not the form.
            headerPanel.Controls.AddRange(new Control[] { lblIcon, lblTitle, lblSub });

            // Password label
            var lblPassword = new Label
            {
                Text = "Erişim Şifresi",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(24, 88),
                Size = new Size(390, 20)
            };

            // Password textbox
            txtPassword = new TextBox
            {
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 12f),
                Location = new Point(24, 110),
                Size = new Size(392, 34),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Expiry label
            var lblExpiry = new Label
            {
                Text = "Link Geçerlilik Süresi",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(24, 162),
                Size = new Size(390, 20)
            };

            // Expiry combobox
            cmbExpiry = new ComboBox
            {
                Font = new Font("Segoe UI", 11f),
                Location = new Point(24, 184),
                Size = new Size(392, 34),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // The item order must match the index switch in `GetExpiresHours`; indices 0 to 4 map
            // to 1, 6, 24, 72 and 168 hours.
            cmbExpiry.Items.AddRange(new object[] { "⏱  1 Saat", "⏱  6 Saat", "⏱  24 Saat", "📅  3 Gün", "📅  7 Gün" });
            // Index 2 is the 24-hour choice. `DropDownList` blocks typed entries, so the selection
            // can only be one of these five items.
            cmbExpiry.SelectedIndex = 2;

            // Divider
            var divider = new Panel
            {
                Location = new Point(0, 242),
                Size = new Size(440, 1),
                BackColor = Color.FromArgb(30, 41, 59)
            };

            // Cancel button
            btnCancel = new Button
            {
                Text = "İptal",
                Font = new Font("Segoe UI", 10f),
                Location = new Point(200, 258),
                Size = new Size(108, 38),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(100, 116, 139),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
                Cursor = Cursors.Hand
            };
            // Cancel gets a one-pixel slate border, while the OK button below has none and relies
            // on its fill colour.
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btnCancel.FlatAppearance.BorderSize = 1;

            // Encrypt button
            btnOk = new Button
            {
                Text = "Şifrele  →",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Location = new Point(316, 258),
                Size = new Size(108, 38),
                BackColor = Color.FromArgb(67, 186, 255),
                ForeColor = Color.FromArgb(15, 23, 42),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK,
                Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;

            // Enter triggers the OK button, and because that button's `DialogResult` is OK, the
            // dialog closes with OK.
            this.AcceptButton = btnOk;
            // Escape triggers Cancel and closes the dialog with `DialogResult.Cancel`.
            this.CancelButton = btnCancel;

            // `headerPanel` is added as a single control carrying its three labels; `divider` is a
            // one-pixel-high panel drawn as a line.
            this.Controls.AddRange(new Control[] { headerPanel, lblPassword, txtPassword, lblExpiry, cmbExpiry, divider, btnCancel, btnOk });
        }

        /// <summary>
        /// Day options are converted to hours: 3 days gives 72 and 7 days gives 168. The default
        /// branch covers an index of -1, meaning no selection, and returns 24 to match the initial
        /// choice.
        /// </summary>
        private int GetExpiresHours()
        {
            switch (cmbExpiry.SelectedIndex)
            {
                case 0: return 1;
                case 1: return 6;
                case 2: return 24;
                case 3: return 72;
                case 4: return 168;
                default: return 24;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // `components` is never assigned in this class, so only `base.Dispose` does any work
            // here.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Does nothing, because the constructor creates every control directly.
        /// </summary>
        private void InitializeComponent() { }
    }
}
