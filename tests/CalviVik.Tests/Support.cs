using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Stubs;
using Xunit;

// The tests share the add-in's static state, the registry and one message loop at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalviVik.Tests
{
    // What the tests share: the stand-in server on a free loopback port with both address settings
    // pointing at it, the add-in connected as the stand-in Outlook connects it, and a timer that
    // answers the dialogs that a call opens.
    public static class Support
    {
        public static readonly string ServerBase = StartServer();

        private static string StartServer()
        {
            int port = FreePort();
            new TransferServer(port);
            string address = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("TRANSFER_API_BASE", address);
            Environment.SetEnvironmentVariable("LICENSE_API_BASE", address);
            return address;
        }

        // A loopback port that nothing listens on.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void ClearRegistry() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\QuarotoAddin", false);

        // The licence is set valid by the test itself, so that the call begins behind its check.
        public static Connect Connect(MailItem composed, MailItem selected, bool licensed = true)
        {
            _ = ServerBase;
            var application = new Microsoft.Office.Interop.Outlook.Application(
                composed == null ? null : new Inspector(composed),
                new Explorer(selected == null ? new object[0] : new object[] { selected }));
            var addIn = new Connect();
            Array custom = new object[0];
            addIn.OnConnection(application, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
            typeof(Connect).GetField("_licenseValid", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, licensed);
            return addIn;
        }

        public static MailItem Mail(string body, params (string name, byte[] data)[] attachments)
        {
            var mail = new MailItem { Body = body, SendUsingAccount = new Account { SmtpAddress = "ali@example.com" } };
            string folder = NewFolder();
            foreach (var (name, data) in attachments)
            {
                File.WriteAllBytes(Path.Combine(folder, name), data);
                mail.Attachments.Add(Path.Combine(folder, name));
            }
            return mail;
        }

        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        // Runs the call while a timer answers the dialogs it opens, in order: each answer is given the
        // newest open form with its title. A dialog still open after 20 seconds is closed, so that a
        // missed answer fails the test instead of hanging it.
        public static void Answering(System.Action call, params (string title, Action<Form> answer)[] answers)
        {
            int next = 0;
            System.Exception failure = null;
            var started = DateTime.UtcNow;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var open = OpenForms();
                if (DateTime.UtcNow - started > TimeSpan.FromSeconds(20))
                    open.ForEach(f => f.Close());
                var form = next < answers.Length ? open.LastOrDefault(f => f.Text == answers[next].title) : null;
                if (form == null) return;
                // Counted first: an answer that opens another dialog gets here again for that one.
                var answer = answers[next++].answer;
                try { answer(form); }
                catch (System.Exception ex) { failure = failure ?? ex; form.Close(); }
            };
            timer.Start();
            try { call(); }
            finally { timer.Dispose(); }
            if (failure != null) throw failure;
            Assert.Equal(answers.Length, next);
        }

        public static List<Form> OpenForms() => System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList();

        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Control parent, string text) where T : Control =>
            All(parent).OfType<T>().First(c => c.Text == text);

        // A private field of the object's class or of a class it derives from.
        public static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); ; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(owner);
            }
        }

        // The text of a message box, which Mono's message box form keeps in a field.
        public static string MessageText(Form box) => Field<string>(box, "msgbox_text");

        public static void SetPassword(Form form, string password, string again)
        {
            Field<TextBox>(form, "txtPassword").Text = password;
            Field<TextBox>(form, "txtPasswordConfirm").Text = again;
            Find<Button>(form, "Şifrele ve Gönder").PerformClick();
        }
    }
}
