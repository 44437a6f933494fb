// Stand-in for Outlook, the host program that loads the add-in: it does Outlook's part and no more.
// It makes one mail from its command line, creates the add-in, connects it and tells it that start-up
// is complete (the licence check runs there), shows the mail with a button for each <button> of the
// add-in's ribbon XML that calls the button's onAction method by name, and shows the mail again after
// it. Closing the window shuts the add-in down.
//
// Usage: Outlook.exe --from ADDRESS --body FILE [ATTACHMENT...]
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CalviVik;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace Stubs
{
    public static class Program
    {
        private class RibbonControl : IRibbonControl { }

        [STAThread]
        public static void Main(string[] args)
        {
            var mail = new MailItem();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--from")
                {
                    mail.SenderEmailAddress = args[++i];
                    mail.SendUsingAccount = new Account { SmtpAddress = mail.SenderEmailAddress };
                }
                else if (args[i] == "--body") mail.Body = File.ReadAllText(args[++i]);
                else mail.Attachments.Add(args[i]);
            }

            var window = new Inspector(mail);
            var application = new Microsoft.Office.Interop.Outlook.Application(window, new Explorer(mail));
            var addIn = new Connect();
            Array custom = new object[0];
            addIn.OnConnection(application, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);

            var ribbon = XDocument.Parse(addIn.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            foreach (var button in ribbon.Descendants().Where(e => e.Name.LocalName == "button"))
            {
                var onAction = addIn.GetType().GetMethod((string)button.Attribute("onAction"));
                window.AddButton((string)button.Attribute("label"), () =>
                {
                    onAction.Invoke(addIn, new object[] { new RibbonControl() });
                    window.ShowItem();
                });
            }

            window.Shown += (s, e) => addIn.OnStartupComplete(ref custom);
            window.FormClosed += (s, e) =>
            {
                addIn.OnBeginShutdown(ref custom);
                addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            };
            System.Windows.Forms.Application.Run(window);
        }
    }
}
