// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): only the objects and
// members that the add-in and the stand-in Outlook (stubs/Outlook) use, behaving as Outlook's do in
// the plainest way. As in Outlook, an Inspector is the window that shows one mail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlBodyFormat { olFormatPlain, olFormatHTML }

    public enum OlItemType { olMailItem }

    public class Application
    {
        private readonly Inspector _inspector;
        private readonly Explorer _explorer;

        // Either may be null: no mail window open, or no main window.
        public Application(Inspector inspector, Explorer explorer)
        {
            _inspector = inspector;
            _explorer = explorer;
        }

        public Inspector ActiveInspector() => _inspector;
        public Explorer ActiveExplorer() => _explorer;
        public object CreateItem(OlItemType ItemType) => new MailItem();
    }

    public class Explorer
    {
        public Explorer(params object[] selection) { Selection = new Selection(selection); }

        public Selection Selection { get; }
    }

    public class Selection
    {
        private readonly object[] _items;

        internal Selection(object[] items) { _items = items; }

        public int Count => _items.Length;
        public object this[int Index] => _items[Index - 1];
    }

    public class Account
    {
        public string SmtpAddress { get; set; }
    }

    public class MailItem
    {
        public string Subject { get; set; }
        public string To { get; set; }
        public string SenderEmailAddress { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public OlBodyFormat BodyFormat { get; set; }
        public Attachments Attachments { get; } = new Attachments();
        public Account SendUsingAccount { get; set; }
        public string SentOnBehalfOfName { get; set; }

        // A new mail to the sender, from the same account.
        public MailItem Reply() =>
            new MailItem { To = SenderEmailAddress, Subject = "RE: " + Subject, SendUsingAccount = SendUsingAccount };

        // Opens the mail in a window of its own; a modal one when Modal is true.
        public void Display(object Modal = null)
        {
            var window = new Inspector(this);
            if (Modal is bool modal && modal) window.ShowDialog();
            else window.Show();
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> _items = new List<Attachment>();

        public int Count => _items.Count;
        public Attachment this[int Index] => _items[Index - 1];

        // Attaches a copy of the file's bytes, as Outlook does.
        public Attachment Add(string Source)
        {
            var attachment = new Attachment(this, Path.GetFileName(Source), File.ReadAllBytes(Source));
            _items.Add(attachment);
            return attachment;
        }

        internal void Remove(Attachment attachment) => _items.Remove(attachment);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Attachment
    {
        private readonly Attachments _owner;
        private readonly byte[] _data;

        internal Attachment(Attachments owner, string fileName, byte[] data)
        {
            _owner = owner;
            _data = data;
            FileName = fileName;
        }

        public string FileName { get; }
        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, _data);
        public void Delete() => _owner.Remove(this);
    }

    // The mail's window: sender, recipient and subject, the body (the HTML body when the format is
    // HTML) and the attachments' names, under a row for the ribbon's buttons.
    public class Inspector : Form
    {
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
        private readonly Label _header = new Label { Dock = DockStyle.Top, Height = 48 };
        private readonly TextBox _body = new TextBox
        { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private readonly ListBox _attachments = new ListBox { Dock = DockStyle.Bottom, Height = 80 };

        public Inspector(object item)
        {
            CurrentItem = item;
            Size = new Size(720, 520);
            Controls.AddRange(new Control[] { _body, _attachments, _header, _ribbon });
            ShowItem();
        }

        public object CurrentItem { get; }

        public void AddButton(string label, Action onClick)
        {
            var button = new Button { Text = label, AutoSize = true };
            button.Click += (s, e) => onClick();
            _ribbon.Controls.Add(button);
        }

        // Shows the mail as it is now.
        public void ShowItem()
        {
            var mail = (MailItem)CurrentItem;
            Text = string.IsNullOrEmpty(mail.Subject) ? "İleti" : mail.Subject + " - İleti";
            _header.Text = "Kimden: " + (mail.SenderEmailAddress ?? mail.SendUsingAccount?.SmtpAddress) +
                           "\nKime: " + mail.To + "\nKonu: " + mail.Subject;
            _body.Text = mail.BodyFormat == OlBodyFormat.olFormatHTML ? mail.HTMLBody : mail.Body;
            _attachments.Items.Clear();
            foreach (Attachment attachment in mail.Attachments)
                _attachments.Items.Add(attachment.FileName);
        }
    }
}
