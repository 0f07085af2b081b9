/*
 * Gives each test an isolated launcher environment and the helpers that drive the window without a
 * user. The static constructor moves the per-user folders under a temporary root; the constructor
 * sets aside the settings file, starts a local HTTP server on a free port and captures standard
 * output; Dispose undoes this after discarding every tracked form. Helpers find toolbar items by
 * their text, reach protected handlers by reflection and pump messages while waiting, so work
 * posted to the UI thread can run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DarkOrbitLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// Each test gets pages served on 127.0.0.1, the launcher's data folder and settings in a
    /// temporary folder (launcher.ini beside the test host is restored afterwards) and the
    /// browser stand-in's standard output. Forms are disposed, never closed: closing ends the process.
    /// </summary>
    public abstract class LauncherTest : IDisposable
    {
        protected const string HomeTitle = "Accueil du serveur de test du launcher";
        /// <summary>
        /// The 38-character home title is cut to 30, "Accueil du serveur de test du " with its
        /// trailing space.
        /// </summary>
        protected static readonly string HomeTab = HomeTitle.Substring(0, 30);
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests");
        protected static readonly string IniPath = Path.Combine(Application.StartupPath, "launcher.ini");
        private readonly string _iniBackup = Path.Combine(Root, "launcher.ini.saved");
        private readonly HttpListener _listener = new HttpListener();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly List<MainForm> _forms = new List<MainForm>();
        /// <summary>
        /// One entry per request: the path, plus " no-cache" when that header came.
        /// </summary>
        protected readonly List<string> Requests = new List<string>();
        protected readonly string Home;
        /// <summary>
        /// The static constructor has run before any instance, so this already resolves inside
        /// Root.
        /// </summary>
        protected readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DarkOrbitReloaded");
        protected string MarkerPath => Path.Combine(DataDir, "clear_cache_on_start");
        protected string AccountsPath => Path.Combine(DataDir, "accounts.dat");

        static LauncherTest()
        {
            // Leftovers of an earlier run are removed once per process.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            // LocalApplicationData and the key store behind ProtectedData, under Mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        protected LauncherTest()
        {
            // As under .NET's debugger, a control touched off the UI thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            Directory.CreateDirectory(DataDir);
            // Any existing settings file is set aside so each test starts without one.
            if (File.Exists(IniPath)) File.Copy(IniPath, _iniBackup, true);
            File.Delete(IniPath);
            // Port 0 lets the system pick a free port, which is released at once for the HTTP
            // listener to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Home = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            _listener.Prefixes.Add(Home);
            _listener.Start();
            _listener.BeginGetContext(Serve, null);
            // Synchronized because the browser classes write from pool threads as well as the UI
            // thread.
            Console.SetOut(TextWriter.Synchronized(_output));
        }

        public void Dispose()
        {
            // Forms go first so their timers and popup handlers stop before the console and data
            // folder are taken away.
            _forms.ForEach(Discard);
            Console.SetOut(_console);
            _listener.Close();
            File.Delete(IniPath);
            if (File.Exists(_iniBackup)) File.Move(_iniBackup, IniPath);
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        }

        /// <summary>
        /// Disposes a form as OnFormClosing would, short of ending the process: a disposed form
        /// stays subscribed to PopupService and keeps its timer, and must not answer later tests.
        /// </summary>
        private static void Discard(MainForm form)
        {
            // Nulling the event's field drops every handler, not only this form's; the timer is
            // reached through its private field.
            typeof(PopupService).GetField("RequestNewTab", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            ((System.Windows.Forms.Timer)typeof(MainForm).GetField("_statsTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Stop();
            form.Dispose();
        }

        /// <summary>Pages titled "Page /path" (home: HomeTitle); /file is sent as a download.</summary>
        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                // The next receive is armed before this request is handled; once Dispose closes
                // the listener, the pending one throws and the loop ends.
                _listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            string path = context.Request.Url.AbsolutePath;
            // Requests can be served on several threads at once, hence the lock.
            lock (Requests) Requests.Add(path + (context.Request.Headers["Cache-Control"] == "no-cache" ? " no-cache" : ""));
            string text = "<html><head><title>" + (path == "/" ? HomeTitle : "Page " + path) + "</title></head><body></body></html>";
            // The attachment header makes the browser hand the body to the download handler
            // instead of showing it.
            if (path == "/file")
            {
                context.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.txt\"");
                text = "report body";
            }
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        protected string Output => _output.ToString();

        protected static void WriteIni(params string[] lines)
        {
            File.WriteAllLines(IniPath, lines);
        }

        /// <summary>MainForm on home, as Program makes it, shown and its first page loaded.</summary>
        protected MainForm Open()
        {
            var form = Track(new MainForm(Home));
            form.Show();
            WaitFor(() => Tabs(form).SelectedTab.Text == HomeTab);
            return form;
        }

        protected T Track<T>(T form) where T : MainForm
        {
            _forms.Add(form);
            return form;
        }

        /// <summary>Runs Program.Main, checks its window once its first page is loaded, then disposes it.</summary>
        protected void RunProgram(Action<MainForm> check)
        {
            // Program.Main blocks in Application.Run, so the check runs from the idle handler on
            // the UI thread, once an untracked form shows home or 10 seconds have passed.
            Exception failure = null;
            var watch = Stopwatch.StartNew();
            EventHandler idle = null;
            idle = (s, e) =>
            {
                var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !_forms.Contains(f));
                if (form == null || (Tabs(form).SelectedTab.Text != HomeTab && watch.ElapsedMilliseconds < 10000)) return;
                // The handler is unsubscribed first so the check runs once; disposing the form
                // then ends Application.Run and Main returns.
                Application.Idle -= idle;
                try { check(form); }
                catch (Exception ex) { failure = ex; }
                Discard(form);
            };
            Application.Idle += idle;
            Program.Main();
            // A failure is kept rather than thrown inside the message loop, and is rethrown once
            // Main has returned.
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Polls every 10 ms for up to 10 seconds, pumping messages so work the browsers post with
        /// BeginInvoke can run, then asserts with the caller's position in the message.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, [CallerLineNumber] int line = 0)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition(), "timed out waiting at line " + line);
        }

        /// <summary>Pumps messages for the given time, as the launcher's timer needs.</summary>
        protected static void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Answers the next modal dialogs in turn: each answer may fill the dialog, and gives its result.</summary>
        protected static void Answer(params Func<Form, DialogResult>[] answers)
        {
            // A 50 ms timer, which still ticks inside a dialog's modal loop, takes the newest
            // modal form other than the one last answered, since a closing dialog may still be
            // listed.
            var queue = new Queue<Func<Form, DialogResult>>(answers);
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            Form answered = null;
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f != answered);
                if (dialog == null) return;
                answered = dialog;
                // The timer is disposed on the last answer, so later dialogs are left alone.
                if (queue.Count == 1) timer.Dispose();
                dialog.DialogResult = queue.Dequeue()(dialog);
            };
            timer.Start();
        }

        protected static Func<Form, DialogResult> Reply(DialogResult result)
        {
            return dialog => result;
        }

        /// <summary>Fills the account dialog's name and password and presses OK.</summary>
        protected static Func<Form, DialogResult> Account(string username, string password)
        {
            return dialog =>
            {
                // The first text box is taken as the name and the second as the password.
                var boxes = dialog.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = username;
                boxes[1].Text = password;
                return DialogResult.OK;
            };
        }

        protected static TabControl Tabs(MainForm form)
        {
            return form.Controls.OfType<TabControl>().Single();
        }

        protected static ToolStripItem Button(MainForm form, string text)
        {
            // Labels are excluded so one sharing a button's text is not matched.
            return form.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == text && !(i is ToolStripLabel));
        }

        /// <summary>The toolbar's combo box that offers the given item (the accounts box is the first).</summary>
        protected static ToolStripComboBox Combo(MainForm form, string item = null)
        {
            return form.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripComboBox>().First(c => item == null || c.Items.Contains(item));
        }

        protected static ToolStripLabel Label(MainForm form, string prefix)
        {
            // Only right-aligned labels count, matched by the start of their text since a value
            // follows it.
            return form.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripLabel>().Single(l => l.Text.StartsWith(prefix) && l.Alignment == ToolStripItemAlignment.Right);
        }

        protected static CefSharp.WinForms.ChromiumWebBrowser Browser(TabPage tab)
        {
            return (CefSharp.WinForms.ChromiumWebBrowser)tab.Controls[0];
        }

        /// <summary>A key as the window receives it (KeyPreview).</summary>
        protected static void Press(MainForm form, Keys keys)
        {
            // Calls the protected OnKeyDown by reflection, so the form's key handling runs without
            // a focused window.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(keys) });
        }

        protected static void Mouse(TabControl tabs, MouseButtons button, int x, int y)
        {
            // Raises a single press at x,y through the tab control's protected OnMouseDown.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tabs, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }
    }
}
