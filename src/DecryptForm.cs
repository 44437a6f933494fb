/*
 * Shows a decrypted message in a fixed-size dialog. The text goes into a read-only box, and each
 * attached file becomes a button that saves its bytes to a path the user picks. The constructor
 * stores the content, files and reply callback before `InitializeComponent` builds the controls.
 * `LoadContent` must run after that, because it writes into those controls. The reply button runs
 * the callback and then closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CalviVik
{
    /// <summary>
    /// Quaroto Decrypted Content Window
    /// </summary>
    public class DecryptForm : Form
    {
        private readonly string _content;
        private readonly List<DecryptedFile> _files;
        /// <summary>
        /// May be null; `btnReply_Click` invokes it with `?.`, so a missing callback just closes
        /// the form.
        /// </summary>
        private readonly Action _onReply;

        private IContainer components;
        private Label lblTitle;
        private Label lblMessage;
        private TextBox txtContent;
        private Label lblFiles;
        private FlowLayoutPanel filesPanel;
        private Button btnReply;
        private Button btnClose;

        public DecryptForm(string content, List<DecryptedFile> files, Action onReply)
        {
            _content = content;
            _files = files;
            _onReply = onReply;

            InitializeComponent();
            LoadContent();
        }

        private void LoadContent()
        {
            // Null, empty or whitespace-only content shows a placeholder instead of a blank box.
            txtContent.Text = string.IsNullOrWhiteSpace(_content) ? "(Metin içeriği yok)" : _content;

            // A null or empty list leaves `filesPanel` with no buttons and returns early.
            if (_files == null || _files.Count == 0)
            {
                lblFiles.Text = "EKLER (yok)";
                return;
            }

            lblFiles.Text = $"EKLER ({_files.Count} dosya)";

            foreach (var file in _files)
            {
                // `FormatSize` reads `file.Data.Length`, so every file's `Data` must be non-null
                // by this point.
                var btn = new Button
                {
                    Text = $"  {file.Name}  ({FormatSize(file.Data.Length)})  — İndir",
                    TextAlign = ContentAlignment.MiddleLeft,
                    Width = 440,
                    Height = 34,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(240, 248, 255),
                    Font = new Font("Segoe UI", 9f),
                    Tag = file
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(67, 186, 255);
                // The handler recovers the file from the clicked button's `Tag`, so each button
                // saves the attachment it was built for.
                btn.Click += (s, e) => SaveFile((DecryptedFile)((Button)s).Tag);
                filesPanel.Controls.Add(btn);
            }
        }

        private void SaveFile(DecryptedFile file)
        {
            // The save dialog suggests the attachment's own name and is disposed when the block
            // ends.
            using (var sfd = new SaveFileDialog { FileName = file.Name })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // A failed write shows the exception message and returns, so the success box
                    // appears only after the bytes are on disk.
                    try { File.WriteAllBytes(sfd.FileName, file.Data); }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Kaydetme hatası:\n" + ex.Message, "Quaroto",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    MessageBox.Show($"Kaydedildi: {sfd.FileName}", "Quaroto",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Integer division truncates: 1,572,864 bytes gives "1 MB", and 2,047 gives "1 KB".
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024) return $"{bytes / 1024 / 1024} MB";
            if (bytes >= 1024) return $"{bytes / 1024} KB";
            return $"{bytes} B";
        }

        private void btnReply_Click(object sender, EventArgs e)
        {
            _onReply?.Invoke();
            // The callback runs before `Close`, while this form still exists.
            Close();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Positions every control absolutely on a 484x444 client area; `filesPanel` stacks buttons
        /// top-down without wrapping and scrolls once they pass 120 pixels.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.lblMessage = new Label();
            this.txtContent = new TextBox();
            this.lblFiles = new Label();
            this.filesPanel = new FlowLayoutPanel();
            this.btnReply = new Button();
            this.btnClose = new Button();

            this.SuspendLayout();

            this.lblTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            this.lblTitle.ForeColor = Color.FromArgb(30, 50, 80);
            this.lblTitle.Location = new Point(16, 14);
            this.lblTitle.Size = new Size(460, 28);
            this.lblTitle.Text = "Quaroto - Güvenli Mesaj";

            this.lblMessage.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            this.lblMessage.ForeColor = Color.FromArgb(67, 186, 255);
            this.lblMessage.Location = new Point(16, 50);
            this.lblMessage.Size = new Size(200, 18);
            this.lblMessage.Text = "MESAJ İÇERİĞİ";

            this.txtContent.BackColor = Color.FromArgb(248, 250, 252);
            this.txtContent.BorderStyle = BorderStyle.FixedSingle;
            this.txtContent.Font = new Font("Segoe UI", 10f);
            this.txtContent.Location = new Point(16, 70);
            this.txtContent.Multiline = true;
            this.txtContent.ReadOnly = true;
            this.txtContent.ScrollBars = ScrollBars.Vertical;
            this.txtContent.Size = new Size(452, 160);

            this.lblFiles.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            this.lblFiles.ForeColor = Color.FromArgb(67, 186, 255);
            this.lblFiles.Location = new Point(16, 240);
            this.lblFiles.Size = new Size(200, 18);
            this.lblFiles.Text = "EKLER";

            this.filesPanel.AutoScroll = true;
            this.filesPanel.FlowDirection = FlowDirection.TopDown;
            this.filesPanel.Location = new Point(16, 260);
            this.filesPanel.Size = new Size(452, 120);
            this.filesPanel.WrapContents = false;

            this.btnReply.BackColor = Color.FromArgb(67, 186, 255);
            this.btnReply.FlatStyle = FlatStyle.Flat;
            this.btnReply.FlatAppearance.BorderSize = 0;
            this.btnReply.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            this.btnReply.ForeColor = Color.White;
            this.btnReply.Location = new Point(288, 396);
            this.btnReply.Size = new Size(90, 32);
            this.btnReply.Text = "Cevapla";
            this.btnReply.Click += new EventHandler(this.btnReply_Click);

            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Segoe UI", 10f);
            this.btnClose.Location = new Point(384, 396);
            this.btnClose.Size = new Size(84, 32);
            this.btnClose.Text = "Kapat";
            this.btnClose.Click += new EventHandler(this.btnClose_Click);

            this.BackColor = Color.White;
            this.ClientSize = new Size(484, 444);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Quaroto - Güvenli Mesaj";
            this.Controls.AddRange(new Control[] { this.lblTitle, this.lblMessage, this.txtContent, this.lblFiles, this.filesPanel, this.btnReply, this.btnClose });
            this.ResumeLayout(false);
        }
    }
}
