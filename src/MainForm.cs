/*
 * Hosts a tabbed CefSharp browser window for a game site. The constructor reads settings from
 * launcher.ini next to the executable, loads saved accounts from a per-user data file, builds the
 * toolbar and an owner-drawn tab strip, and opens the home URL in the first tab. Toolbar buttons
 * and keys act on CurrentBrowser, the browser in the selected tab, while OpenGameInCurrentTab
 * keeps a single game tab and closes the others. Saved passwords are encrypted with DPAPI for the
 * current Windows user and typed into the page by injected script once a load ends on the home
 * host. A one-second timer polls an FPS value from the page and, every third tick, times a TCP
 * connect to the home host; browser callbacks arrive off the UI thread and reach controls through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace DarkOrbitLauncher
{
    /// <summary>
    /// Closing goes through OnFormClosing. A user close with several tabs open only closes the
    /// current tab; any other close disposes every browser and kills the process.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set once from the constructor argument. The home buttons, Ctrl+T and the login flow load
        /// it directly, and BuildUrl appends navigation paths to it.
        /// </summary>
        private readonly string _homeUrl;
        private TabControl _tabControl;
        private ToolStrip _toolbar;
        private System.Windows.Forms.Timer _statsTimer;
        private ToolStripLabel _fpsLabel;
        private ToolStripLabel _pingLabel;
        /// <summary>
        /// Host part of the home URL, or null when the URL doesn't parse. A null host turns off
        /// ping updates, and it also makes the login handler's host comparison fail for every load.
        /// </summary>
        private string _pingHost;
        /// <summary>
        /// The one TCP port used both for the home-host probe and for the loopback fallback;
        /// nothing shown changes it.
        /// </summary>
        private int _pingPort = 8080;
        /// <summary>
        /// Counts timer ticks so that OnStatsTick runs the ping probe only on every third tick.
        /// </summary>
        private int _statsTick;
        /// <summary>
        /// The tab that OpenGameInCurrentTab reuses. CloseTab clears it when that tab is removed,
        /// and OpenGameInCurrentTab also checks TabPages.Contains before reusing it.
        /// </summary>
        private TabPage _gameTab;
        private ToolStripComboBox _accountCombo;
        /// <summary>
        /// Holds "2d" or "3d": the constructor and the Mode combo map every input to one of these
        /// two. OpenNewTab splices the value into injected script without escaping, so it has to
        /// stay one of these literals.
        /// </summary>
        private string _graphicsMode = "3d";
        /// <summary>
        /// In-memory account list. AddOrUpdateAccount keeps usernames unique ignoring case, and
        /// SaveSavedAccounts writes the list sorted by username.
        /// </summary>
        private readonly List<SavedAccount> _savedAccounts = new List<SavedAccount>();

        /// <summary>
        /// Holds one saved login. ToString returns the username, so the combo box shows that as the
        /// item text.
        /// </summary>
        private class SavedAccount
        {
            public string Username { get; set; }
            public string Password { get; set; }

            public override string ToString()
            {
                return Username;
            }
        }

        /// <summary>
        /// Maps toolbar button captions to path segments that BuildUrl appends to the home URL. The
        /// buttons are made by enumerating this dictionary, and NavigateOrOpen routes the "Jouer"
        /// caption through the single game tab.
        /// </summary>
        private readonly Dictionary<string, string> _navItems = new Dictionary<string, string>
        {
            { "Jouer", "map-revolution" },
            { "Hangar", "ships" },
            { "Équipement", "equipment" },
            { "Compétences", "skill-tree" },
            { "Magasin", "shop" },
            { "Paramètres", "settings" }
        };

        public MainForm(string url)
        {
            // The title comes from the name and version keys in launcher.ini. Example: name=Foo
            // and version=1.2 give "Foo - v1.2".
            Text = BuildWindowTitle("DarkOrbit Reloaded");
            BackColor = Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 1280;
            Height = 800;
            MinimumSize = new Size(1024, 640);
            WindowState = FormWindowState.Maximized;
            // If the executable's own icon can't be read, the stock application icon is used. If
            // that also fails, the form keeps its default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                try
                {
                    Icon = SystemIcons.Application;
                }
                catch
                {
                }
            }

            _homeUrl = url;
            // Any stored gfx value other than "2d" (case-insensitive) yields "3d", and so does a
            // missing file. Example: "2D" gives "2d", "x" gives "3d".
            _graphicsMode = string.Equals(ReadLauncherSetting("gfx", "3d"), "2d", StringComparison.OrdinalIgnoreCase) ? "2d" : "3d";
            // Accounts must be loaded before InitializeToolbar, because ReloadAccountCombo inside
            // it fills the combo from _savedAccounts.
            LoadSavedAccounts();
            try
            {
                // A relative or malformed url makes the Uri constructor throw, which leaves
                // _pingHost null.
                _pingHost = new Uri(url).Host;
            }
            catch { _pingHost = null; }
            // OpenNewTab adds a page to _tabControl, so both bars must exist first. The
            // fill-docked tab control is added before the top-docked toolbar. WinForms docks the
            // last-added control first, so the toolbar takes the top strip and the tabs fill the
            // rest.
            InitializeToolbar();
            InitializeTabControl();
            OpenNewTab(_homeUrl, "Accueil");
            Controls.Add(_tabControl);
            Controls.Add(_toolbar);
            // KeyPreview lets OnKeyDown see key presses before the focused child control handles
            // them.
            KeyPreview = true;
            KeyDown += OnKeyDown;
            FormClosing += OnFormClosing;
            // RequestNewTab is a static event, so this subscription outlives the form unless it is
            // removed. OnFormClosing removes it on its exit path.
            PopupService.RequestNewTab += OnPopupNewTab;

            // A WinForms timer ticks on the UI thread, so OnStatsTick may touch the toolbar labels
            // directly.
            _statsTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _statsTimer.Tick += OnStatsTick;
            _statsTimer.Start();
        }

        private void InitializeToolbar()
        {
            _toolbar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = Color.White,
                Renderer = new ToolStripProfessionalRenderer()
            };

            var btnBack = new ToolStripButton("< Retour") { ForeColor = Color.White };
            btnBack.Click += (s, e) =>
            {
                // The browser is looked up at click time, so Back acts on whichever tab is
                // selected then.
                var b = CurrentBrowser;
                if (b != null && b.CanGoBack) b.Back();
            };
            _toolbar.Items.Add(btnBack);

            _toolbar.Items.Add(new ToolStripSeparator { ForeColor = Color.Gray });

            var btnHome = new ToolStripButton("Accueil") { ForeColor = Color.White };
            // Home always opens a fresh tab rather than navigating the current one.
            btnHome.Click += (s, e) => OpenNewTab(_homeUrl, "Accueil");
            _toolbar.Items.Add(btnHome);

            // Since C# 5 each foreach iteration has its own nav variable, so each lambda opens its
            // own path and caption.
            foreach (var nav in _navItems)
            {
                var btn = new ToolStripButton(nav.Key) { ForeColor = Color.White };
                btn.Click += (s, e) => NavigateOrOpen(BuildUrl(nav.Value), nav.Key);
                _toolbar.Items.Add(btn);
            }

            _toolbar.Items.Add(new ToolStripSeparator { ForeColor = Color.Gray });

            var btnClose = new ToolStripButton("X") { ForeColor = Color.FromArgb(255, 100, 100) };
            btnClose.ToolTipText = "Fermer l'onglet actuel";
            // CloseCurrentTab goes through CloseTab, which refuses to remove the last remaining
            // tab.
            btnClose.Click += (s, e) => CloseCurrentTab();
            _toolbar.Items.Add(btnClose);

            var btnNew = new ToolStripButton("+") { ForeColor = Color.FromArgb(100, 255, 100) };
            btnNew.ToolTipText = "Nouvel onglet (Accueil)";
            btnNew.Click += (s, e) => OpenNewTab(_homeUrl, "Accueil");
            _toolbar.Items.Add(btnNew);

            _toolbar.Items.Add(new ToolStripSeparator { ForeColor = Color.Gray });
            _toolbar.Items.Add(new ToolStripLabel("Comptes:") { ForeColor = Color.White });
            _accountCombo = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = false,
                Width = 150
            };
            // ReloadAccountCombo returns early while _accountCombo is null, so this call has to
            // follow the assignment above.
            ReloadAccountCombo();
            _toolbar.Items.Add(_accountCombo);

            var btnSaveAccount = new ToolStripButton("Sauver") { ForeColor = Color.FromArgb(120, 220, 255) };
            btnSaveAccount.ToolTipText = "Sauvegarder le compte DarkOrbit";
            btnSaveAccount.Click += OnSaveAccountClick;
            _toolbar.Items.Add(btnSaveAccount);

            var btnLoginSaved = new ToolStripButton("Connecter") { ForeColor = Color.FromArgb(120, 255, 120) };
            btnLoginSaved.ToolTipText = "Remplir et connecter le compte selectionne";
            btnLoginSaved.Click += OnLoginAccountClick;
            _toolbar.Items.Add(btnLoginSaved);

            var btnDeleteAccount = new ToolStripButton("Effacer compte") { ForeColor = Color.FromArgb(255, 160, 100) };
            btnDeleteAccount.ToolTipText = "Supprimer le compte selectionne";
            btnDeleteAccount.Click += OnDeleteAccountClick;
            _toolbar.Items.Add(btnDeleteAccount);

            var btnClear = new ToolStripButton("Vider cache") { ForeColor = Color.FromArgb(255, 220, 120) };
            btnClear.ToolTipText = "Effacer cache, cookies et session du launcher";
            btnClear.Click += OnClearCacheClick;
            _toolbar.Items.Add(btnClear);

            _toolbar.Items.Add(new ToolStripSeparator { ForeColor = Color.Gray });
            _toolbar.Items.Add(new ToolStripLabel("FPS:") { ForeColor = Color.White });
            var fpsCombo = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = false,
                Width = 90
            };
            fpsCombo.Items.AddRange(new object[] { "30", "60" });
            // ReadFpsSetting returns the raw ini text. A value other than "30" or "60" matches no
            // item, which leaves SelectedIndex at -1, so "60" is chosen. The change handler is
            // attached afterwards, so this initial selection doesn't write the file or show the
            // message.
            fpsCombo.SelectedItem = ReadFpsSetting();
            if (fpsCombo.SelectedIndex < 0)
            {
                fpsCombo.SelectedItem = "60";
            }
            // A new rate is only written to launcher.ini here. The message tells the user that a
            // restart is needed for it to take effect.
            fpsCombo.SelectedIndexChanged += (s, e) =>
            {
                WriteFpsSetting(fpsCombo.SelectedItem.ToString());
                MessageBox.Show("FPS reglé sur " + fpsCombo.SelectedItem + ". Redemarre le launcher pour appliquer.", "DarkOrbit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            _toolbar.Items.Add(fpsCombo);

            _toolbar.Items.Add(new ToolStripLabel("Mode:") { ForeColor = Color.White });
            var gfxCombo = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = false,
                Width = 70
            };
            gfxCombo.Items.AddRange(new object[] { "2D", "3D" });
            // The initial selection is set before the handler is attached, so opening the form
            // doesn't rewrite the setting or reload the page.
            gfxCombo.SelectedItem = _graphicsMode == "2d" ? "2D" : "3D";
            // Stores the new mode in the field and the ini, then acts on the current tab only. It
            // sets the gfx cookie for 31536000 seconds and posts action=change_version to /api/ on
            // the page's origin, with version=true for 3D and false for 2D. It reloads once the
            // request completes, whatever its status. Other tabs adopt the mode through the
            // FrameLoadEnd check in OpenNewTab on their next main-frame load.
            gfxCombo.SelectedIndexChanged += (s, e) =>
            {
                var newGfx = gfxCombo.SelectedItem.ToString() == "3D" ? "3d" : "2d";
                _graphicsMode = newGfx;
                WriteLauncherSetting("gfx", newGfx);
                var b = CurrentBrowser;
                if (b != null)
                {
                    var val = newGfx == "3d" ? "true" : "false";
                    b.ExecuteScriptAsync("(function(){"
                        + "document.cookie='gfx=" + newGfx + ";path=/;max-age=31536000';"
                        + "var x=new XMLHttpRequest();x.open('POST','/api/',true);"
                        + "x.setRequestHeader('Content-Type','application/x-www-form-urlencoded');"
                        + "x.onreadystatechange=function(){if(x.readyState===4){location.reload();}};"
                        + "x.send('action=change_version&version=" + val + "');"
                        + "})();");
                }
            };
            _toolbar.Items.Add(gfxCombo);

            // Right-aligned ToolStrip items are laid out from the right edge in the order they are
            // added, so the ping label, added first, sits rightmost with FPS to its left.
            _fpsLabel = new ToolStripLabel("FPS: --") { ForeColor = Color.White, Alignment = ToolStripItemAlignment.Right };
            _pingLabel = new ToolStripLabel("Ping serveur: --") { ForeColor = Color.Gray, Alignment = ToolStripItemAlignment.Right };
            _toolbar.Items.Add(_pingLabel);
            _toolbar.Items.Add(_fpsLabel);
        }

        /// <summary>
        /// launcher.ini sits beside the executable. Every read and write helper below swallows IO
        /// errors, so an unwritable folder just leaves settings at their fallbacks.
        /// </summary>
        private static string IniPath => Path.Combine(Application.StartupPath, "launcher.ini");

        /// <summary>
        /// Returns the trimmed text after the first line whose trimmed form starts with key=
        /// (ignoring case). An empty value, a missing file or any IO error returns fallback.
        /// Example: "GFX=2d " returns "2d", but " gfx =2d" doesn't match because of the space
        /// before "=".
        /// </summary>
        internal static string ReadLauncherSetting(string key, string fallback)
        {
            try
            {
                if (!File.Exists(IniPath)) return fallback;
                string prefix = key + "=";
                foreach (string line in File.ReadAllLines(IniPath))
                {
                    string t = line.Trim();
                    if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string v = t.Substring(prefix.Length).Trim();
                        return string.IsNullOrEmpty(v) ? fallback : v;
                    }
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// If no version key is present, or it is blank, the title is just the name, or
        /// fallbackName when no name key exists.
        /// </summary>
        private static string BuildWindowTitle(string fallbackName)
        {
            string name = ReadLauncherSetting("name", fallbackName);
            string version = ReadLauncherSetting("version", "");
            if (!string.IsNullOrWhiteSpace(version))
            {
                return name + " - v" + version;
            }
            return name;
        }

        /// <summary>
        /// Replaces every matching line, not just the first, with key=value, and appends one line
        /// if none matched, then writes the whole file back. Other lines and their order are kept;
        /// rewritten lines lose any leading whitespace.
        /// </summary>
        private static void WriteLauncherSetting(string key, string value)
        {
            try
            {
                var lines = File.Exists(IniPath) ? new List<string>(File.ReadAllLines(IniPath)) : new List<string>();
                string prefix = key + "=";
                bool found = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = prefix + value;
                        found = true;
                    }
                }
                if (!found) lines.Add(prefix + value);
                File.WriteAllLines(IniPath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Does the same lookup as ReadLauncherSetting for fps, but without the empty-value
        /// fallback. A line "fps=" returns an empty string, while a missing file throws inside the
        /// try and yields "60".
        /// </summary>
        internal static string ReadFpsSetting()
        {
            try
            {
                foreach (string line in File.ReadAllLines(IniPath))
                {
                    if (line.Trim().StartsWith("fps=", StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Trim().Substring(4).Trim();
                    }
                }
            }
            catch { }
            return "60";
        }

        /// <summary>
        /// Behaves like WriteLauncherSetting called with the key fps.
        /// </summary>
        private static void WriteFpsSetting(string fps)
        {
            try
            {
                var lines = File.Exists(IniPath) ? new List<string>(File.ReadAllLines(IniPath)) : new List<string>();
                bool found = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Trim().StartsWith("fps=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = "fps=" + fps;
                        found = true;
                    }
                }
                if (!found) lines.Add("fps=" + fps);
                File.WriteAllLines(IniPath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Per-user local application data folder, created on every access. If creation fails the
        /// error is ignored and the path is still returned, so the next file call reports the
        /// failure.
        /// </summary>
        internal static string LauncherDataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DarkOrbitReloaded");
                try { Directory.CreateDirectory(dir); }
                catch { }
                return dir;
            }
        }

        /// <summary>
        /// File layout: one line per account, holding base64 of the UTF-8 username, a tab, then
        /// base64 of the DPAPI-protected UTF-8 password.
        /// </summary>
        private static string AccountsPath => Path.Combine(LauncherDataDir, "accounts.dat");
        /// <summary>
        /// OnClearCacheClick writes the current time into this file just before it restarts the
        /// launcher.
        /// </summary>
        internal static string ClearCacheMarkerPath => Path.Combine(LauncherDataDir, "clear_cache_on_start");

        /// <summary>
        /// Rebuilds the list from accounts.dat. Blank lines and lines without a tab are skipped. A
        /// bad base64 field or a failed Unprotect throws out of the whole loop, so accounts after
        /// that line are not loaded while earlier ones stay.
        /// </summary>
        private void LoadSavedAccounts()
        {
            _savedAccounts.Clear();
            try
            {
                if (!File.Exists(AccountsPath)) return;
                foreach (string line in File.ReadAllLines(AccountsPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = line.Split(new[] { '\t' }, 2);
                    if (parts.Length != 2) continue;
                    string username = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                    byte[] protectedPassword = Convert.FromBase64String(parts[1]);
                    // With CurrentUser scope, only data protected under the same Windows user
                    // account can be unprotected. A file from another account fails here.
                    byte[] passwordBytes = ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser);
                    string password = Encoding.UTF8.GetString(passwordBytes);
                    if (!string.IsNullOrWhiteSpace(username))
                    {
                        _savedAccounts.Add(new SavedAccount { Username = username, Password = password });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole list sorted by username ignoring case and re-protects every password.
        /// Unlike the settings helpers, it reports a failure in a message box. Encoding.UTF8 writes
        /// a byte-order mark, which ReadAllLines with UTF8 strips again on load.
        /// </summary>
        private void SaveSavedAccounts()
        {
            try
            {
                Directory.CreateDirectory(LauncherDataDir);
                var lines = _savedAccounts
                    .OrderBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
                    .Select(a =>
                    {
                        string userB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(a.Username ?? ""));
                        byte[] protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(a.Password ?? ""), null, DataProtectionScope.CurrentUser);
                        return userB64 + "\t" + Convert.ToBase64String(protectedPassword);
                    })
                    .ToArray();
                File.WriteAllLines(AccountsPath, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible de sauvegarder les comptes.\r\n\r\n" + ex.Message, "DarkOrbit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds the items in the same sorted order as the file and selects the first one. After
        /// a delete, the selection therefore moves to the alphabetically first account. An empty
        /// list leaves nothing selected, which SelectedAccount reports as null.
        /// </summary>
        private void ReloadAccountCombo()
        {
            if (_accountCombo == null) return;
            _accountCombo.Items.Clear();
            foreach (SavedAccount account in _savedAccounts.OrderBy(a => a.Username, StringComparer.OrdinalIgnoreCase))
            {
                _accountCombo.Items.Add(account);
            }
            if (_accountCombo.Items.Count > 0)
            {
                _accountCombo.SelectedIndex = 0;
            }
        }

        private SavedAccount SelectedAccount
        {
            get
            {
                if (_accountCombo == null) return null;
                return _accountCombo.SelectedItem as SavedAccount;
            }
        }

        /// <summary>
        /// First tries to read the login from the current page. The script takes the first element
        /// matching #l-username, an input named username or any text input, likewise for the
        /// password, and returns both joined by a newline. If the browser isn't ready or either
        /// value comes back empty, the dialog asks instead, prefilled with what was read. This
        /// handler is async void, so the rest runs on the UI thread after the await.
        /// </summary>
        private async void OnSaveAccountClick(object sender, EventArgs e)
        {
            string username = "";
            string password = "";
            var b = CurrentBrowser;
            if (b != null && b.IsBrowserInitialized)
            {
                try
                {
                    var response = await b.EvaluateScriptAsync("(function(){var u=document.querySelector('#l-username,input[name=\"username\"],input[type=\"text\"]');var p=document.querySelector('#l-password,input[name=\"password\"],input[type=\"password\"]');return (u?u.value:'')+'\\n'+(p?p.value:'');})();");
                    if (response.Success && response.Result != null)
                    {
                        // Example: "bob\nsecret" splits into "bob" and "secret". The username is
                        // trimmed and the password is kept exactly as typed.
                        string[] parts = response.Result.ToString().Split(new[] { '\n' }, 2);
                        if (parts.Length > 0) username = parts[0].Trim();
                        if (parts.Length > 1) password = parts[1];
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                // A cancelled dialog, or one still giving a blank username or empty password,
                // returns without saving anything.
                if (!ShowAccountDialog("Sauver un compte", ref username, ref password)) return;
            }

            // The steps run in this order: update the list, write the file, rebuild the combo,
            // then select the saved name. The name is selected last because rebuilding the combo
            // resets the selection to the first item.
            AddOrUpdateAccount(username, password);
            SaveSavedAccounts();
            ReloadAccountCombo();
            SelectAccount(username);
            MessageBox.Show("Compte sauvegarde.", "DarkOrbit", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reloads the home URL in the current tab, opening one if none exists. A one-shot
        /// FrameLoadEnd handler then types in the selected account once the main frame finishes.
        /// </summary>
        private void OnLoginAccountClick(object sender, EventArgs e)
        {
            SavedAccount account = SelectedAccount;
            if (account == null)
            {
                MessageBox.Show("Aucun compte sauvegarde.", "DarkOrbit", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var b = CurrentBrowser;
            if (b == null)
            {
                OpenNewTab(_homeUrl, "Accueil");
                b = CurrentBrowser;
            }

            // handler starts as null so the lambda can refer to itself. It unsubscribes on the
            // first main-frame load, before the host check. A load that ends on another host, such
            // as after a redirect, therefore gets no login and no retry.
            EventHandler<FrameLoadEndEventArgs> handler = null;
            handler = (browserSender, args) =>
            {
                if (args.Frame == null || !args.Frame.IsMain) return;
                b.FrameLoadEnd -= handler;
                // Only a load that ends on home's host, which _pingHost holds, gets the credentials.
                Uri loaded;
                if (!Uri.TryCreate(args.Frame.Url, UriKind.Absolute, out loaded) || loaded.Host != _pingHost) return;
                // FrameLoadEnd fires off the UI thread, so InjectLogin is marshalled back with
                // BeginInvoke. It fills this browser, whichever tab is selected by then.
                try { BeginInvoke(new Action(() => InjectLogin(b, account))); }
                catch { }
            };
            b.FrameLoadEnd += handler;
            // The handler is attached before Load starts, so the end of this load can't be missed.
            b.Load(_homeUrl);
        }

        /// <summary>
        /// The script finds the same fields as the save path and sets them to JsString-escaped
        /// values. It fires input and change events so page scripts see the edits, then submits:
        /// through jQuery when the page has it, otherwise by dispatching a cancellable submit event
        /// and calling form.submit() only if no listener cancelled it. ExecuteScriptAsync returns
        /// no result, so the status string is discarded.
        /// </summary>
        private void InjectLogin(ChromiumWebBrowser b, SavedAccount account)
        {
            if (b == null || b.IsDisposed) return;
            string script = "(function(){"
                + "var u=document.querySelector('#l-username,input[name=\"username\"],input[type=\"text\"]');"
                + "var p=document.querySelector('#l-password,input[name=\"password\"],input[type=\"password\"]');"
                + "if(!u||!p){return 'login_fields_not_found';}"
                + "u.focus();u.value=" + JsString(account.Username) + ";"
                + "p.value=" + JsString(account.Password) + ";"
                + "['input','change'].forEach(function(n){u.dispatchEvent(new Event(n,{bubbles:true}));p.dispatchEvent(new Event(n,{bubbles:true}));});"
                + "var f=p.form||u.form||document.querySelector('#login,form');"
                + "if(f&&window.jQuery){window.jQuery(f).submit();return 'submitted_jquery';}"
                + "if(f){var ev=new Event('submit',{bubbles:true,cancelable:true});if(f.dispatchEvent(ev)){f.submit();}return 'submitted';}"
                + "return 'filled';})();";
            b.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// After a Yes, removes every account whose username matches ignoring case, then rewrites
        /// the file and rebuilds the combo.
        /// </summary>
        private void OnDeleteAccountClick(object sender, EventArgs e)
        {
            SavedAccount account = SelectedAccount;
            if (account == null) return;
            if (MessageBox.Show("Supprimer le compte sauvegarde \"" + account.Username + "\" ?", "DarkOrbit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _savedAccounts.RemoveAll(a => string.Equals(a.Username, account.Username, StringComparison.OrdinalIgnoreCase));
            SaveSavedAccounts();
            ReloadAccountCombo();
        }

        /// <summary>
        /// DeleteCookiesAsync with an empty url and name deletes all cookies. localStorage and
        /// sessionStorage are cleared only for the origin in the current tab. The marker file
        /// records the local time in round-trip ("O") format.
        /// </summary>
        private void OnClearCacheClick(object sender, EventArgs e)
        {
            if (MessageBox.Show("Effacer cache, cookies et session du launcher puis redemarrer ?", "DarkOrbit", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try { Cef.GetGlobalCookieManager().DeleteCookiesAsync("", ""); } catch { }
            try
            {
                var b = CurrentBrowser;
                if (b != null && b.IsBrowserInitialized)
                {
                    b.ExecuteScriptAsync("try{localStorage.clear();sessionStorage.clear();}catch(e){}");
                }
            }
            catch { }
            try
            {
                Directory.CreateDirectory(LauncherDataDir);
                File.WriteAllText(ClearCacheMarkerPath, DateTime.Now.ToString("O"));
            }
            catch { }

            // The restart is queued before the exit so the replacement process exists even though
            // OnFormClosing kills this process outright. Application.Exit closes the window as
            // ApplicationExitCall, so OnFormClosing ends the process even with several tabs open.
            RestartAfterCacheCleanup();
            Application.Exit();
        }

        /// <summary>
        /// Starts a hidden cmd.exe that runs ping with -n 3 as a short wait, then starts this
        /// executable again. The empty quoted argument is start's window title, so the quoted path
        /// is treated as the program. The wait lets the current process exit first. If cmd can't be
        /// launched the error is swallowed and the launcher just exits.
        /// </summary>
        private static void RestartAfterCacheCleanup()
        {
            try
            {
                string exe = Application.ExecutablePath;
                string arg = "/c ping 203.0.113.10 -n 3 > nul & start \"\" \"" + exe + "\"";
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = arg,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false
                });
            }
            catch { }
        }

        /// <summary>
        /// Trims the username and ignores blank ones. A case-insensitive match updates only the
        /// password and keeps the stored spelling. Example: saving "Bob" when "bob" exists changes
        /// bob's password, and the list still shows "bob".
        /// </summary>
        private void AddOrUpdateAccount(string username, string password)
        {
            username = (username ?? "").Trim();
            if (string.IsNullOrWhiteSpace(username)) return;
            var existing = _savedAccounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                _savedAccounts.Add(new SavedAccount { Username = username, Password = password ?? "" });
            }
            else
            {
                existing.Password = password ?? "";
            }
        }

        /// <summary>
        /// Matches ignoring case, as AddOrUpdateAccount does. With no match the current selection
        /// stays as it is.
        /// </summary>
        private void SelectAccount(string username)
        {
            if (_accountCombo == null) return;
            for (int i = 0; i < _accountCombo.Items.Count; i++)
            {
                var account = _accountCombo.Items[i] as SavedAccount;
                if (account != null && string.Equals(account.Username, username, StringComparison.OrdinalIgnoreCase))
                {
                    _accountCombo.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Shows a modal dialog owned by this form. Enter presses OK through AcceptButton and Esc
        /// cancels. The ref arguments change only when OK is pressed. It returns true only for a
        /// non-blank trimmed username and a non-empty password; after OK with a blank field the
        /// refs still hold the edited text. The using blocks dispose the dialog and its controls.
        /// </summary>
        private bool ShowAccountDialog(string title, ref string username, ref string password)
        {
            using (var dialog = new Form())
            using (var userBox = new TextBox())
            using (var passBox = new TextBox())
            using (var ok = new Button())
            using (var cancel = new Button())
            using (var userLabel = new Label())
            using (var passLabel = new Label())
            {
                dialog.Text = title;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(360, 145);
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Color.FromArgb(30, 30, 30);
                dialog.ForeColor = Color.White;

                userLabel.Text = "Identifiant";
                userLabel.SetBounds(12, 18, 95, 22);
                userBox.SetBounds(112, 16, 230, 24);
                userBox.Text = username ?? "";

                passLabel.Text = "Mot de passe";
                passLabel.SetBounds(12, 56, 95, 22);
                passBox.SetBounds(112, 54, 230, 24);
                passBox.UseSystemPasswordChar = true;
                passBox.Text = password ?? "";

                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(176, 100, 78, 28);
                cancel.Text = "Annuler";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(264, 100, 78, 28);

                dialog.Controls.AddRange(new Control[] { userLabel, userBox, passLabel, passBox, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;

                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                username = userBox.Text.Trim();
                password = passBox.Text;
                return !string.IsNullOrWhiteSpace(username) && !string.IsNullOrEmpty(password);
            }
        }

        /// <summary>
        /// Wraps text in single quotes for JavaScript. Backslashes are escaped first so the later
        /// escapes aren't doubled, then quotes, CR and LF. Example: O'Re\ly becomes 'O\'Re\\ly'.
        /// Null becomes ''.
        /// </summary>
        private static string JsString(string value)
        {
            value = value ?? "";
            return "'" + value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n") + "'";
        }

        /// <summary>
        /// Runs each second on the UI thread. The FPS label updates every tick and the ping probe
        /// runs on ticks 3, 6, 9 and so on.
        /// </summary>
        private void OnStatsTick(object sender, EventArgs e)
        {
            _statsTick++;
            UpdateFpsLabel();
            if (_statsTick % 3 == 0)
                UpdatePingAsync();
        }

        /// <summary>
        /// Reads window.__flashFps from the current page and treats a missing value as 0. The
        /// continuation runs off the UI thread, so the label is set through BeginInvoke. A failed
        /// or non-numeric result is ignored, and the label keeps its last text. Convert.ToInt32
        /// rounds a fractional number, so 59.6 shows as 60.
        /// </summary>
        private void UpdateFpsLabel()
        {
            var b = CurrentBrowser;
            if (b == null || !b.IsBrowserInitialized)
            {
                if (_fpsLabel != null) _fpsLabel.Text = "FPS: --";
                return;
            }
            b.EvaluateScriptAsync("window.__flashFps || 0").ContinueWith(t =>
            {
                if (t.IsFaulted || t.Result == null || !t.Result.Success) return;
                int fps;
                try { fps = Convert.ToInt32(t.Result.Result); }
                catch { return; }
                // If the form is disposed after this check, BeginInvoke throws; the surrounding
                // try swallows that.
                if (IsDisposed || _fpsLabel == null) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _fpsLabel.Text = "FPS: " + fps;
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns the milliseconds a TCP connect takes, including name resolution for a host name.
        /// It returns -1 when the connect fails or takes over 1500 ms. The using block closes the
        /// connection right away, which also aborts a connect still pending after the timeout.
        /// </summary>
        private static async Task<long> MeasureTcpLatencyAsync(string host, int port)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var sw = Stopwatch.StartNew();
                    var connectTask = tcp.ConnectAsync(host, port);
                    // Runs only when the connect faults, and reads its exception so that a connect
                    // abandoned after the timeout doesn't raise an unobserved task exception.
                    connectTask.ContinueWith(ct => { _ = ct.Exception; },
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                    var t = await Task.WhenAny(connectTask, Task.Delay(1500));
                    sw.Stop();
                    if (t == connectTask && connectTask.Status == TaskStatus.RanToCompletion && tcp.Connected)
                        return sw.ElapsedMilliseconds;
                }
            }
            catch { }
            return -1;
        }

        private async void UpdatePingAsync()
        {
            string host = _pingHost;
            if (string.IsNullOrEmpty(host)) return;
            long ms = await MeasureTcpLatencyAsync(host, _pingPort);
            if (ms < 0 && !string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                ms = await MeasureTcpLatencyAsync("127.0.0.1", _pingPort);
            }
            if (IsDisposed || _pingLabel == null) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (ms < 0)
                    {
                        _pingLabel.Text = "Ping serveur: --";
                        _pingLabel.ForeColor = Color.Gray;
                    }
                    else
                    {
                        _pingLabel.Text = "Ping serveur: " + ms + " ms";
                        _pingLabel.ForeColor = ms < 80 ? Color.FromArgb(120, 230, 120) :
                            (ms < 150 ? Color.Khaki : Color.Salmon);
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// OwnerDrawFixed hands header painting to OnTabDrawItem. The fixed 160x30 ItemSize gives
        /// each header the same size, and both the drawn × and the close hit box in OnTabMouseDown
        /// are placed relative to GetTabRect.
        /// </summary>
        private void InitializeTabControl()
        {
            _tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Alignment = TabAlignment.Top,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Normal,
                ItemSize = new Size(160, 30),
                Padding = new Point(20, 7),
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White
            };

            _tabControl.DrawItem += OnTabDrawItem;
            _tabControl.MouseDown += OnTabMouseDown;
            _tabControl.Paint += (s, e) =>
            {
                using (var brush = new SolidBrush(Color.FromArgb(25, 25, 25)))
                {
                    e.Graphics.FillRectangle(brush, _tabControl.DisplayRectangle);
                }
            };
        }

        /// <summary>
        /// Fills the header dark, lighter when selected, and adds a 3-pixel orange bar along the
        /// bottom of the selected tab. The title is trimmed with an ellipsis inside a rectangle
        /// that leaves 28 pixels free on the right, where a × is drawn 18 pixels from the edge.
        /// Example: a 160-wide header gets text from x+6 to x+138 and the × at x+142.
        /// </summary>
        private void OnTabDrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _tabControl.TabPages.Count) return;
            var tab = _tabControl.TabPages[e.Index];
            var bounds = _tabControl.GetTabRect(e.Index);
            var g = e.Graphics;
            var isSelected = e.Index == _tabControl.SelectedIndex;

            using (var brush = new SolidBrush(isSelected ? Color.FromArgb(55, 55, 55) : Color.FromArgb(28, 28, 28)))
            {
                g.FillRectangle(brush, bounds);
            }

            if (isSelected)
            {
                using (var brush = new SolidBrush(Color.FromArgb(255, 180, 50)))
                {
                    g.FillRectangle(brush, bounds.X, bounds.Bottom - 3, bounds.Width, 3);
                }
            }

            var textRect = new Rectangle(bounds.X + 6, bounds.Y + 4, bounds.Width - 28, bounds.Height - 8);
            using (var brush = new SolidBrush(Color.White))
            {
                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter
                })
                {
                    g.DrawString(tab.Text, Font, brush, textRect, sf);
                }
            }

            using (var brush = new SolidBrush(isSelected ? Color.FromArgb(200, 200, 200) : Color.Gray))
            using (var closeFont = new Font("Segoe UI", 12, FontStyle.Bold))
            {
                g.DrawString("×", closeFont, brush, bounds.Right - 18, bounds.Y + 5);
            }
        }

        /// <summary>
        /// Any mouse button inside a tab's close box closes that tab; a middle click anywhere on a
        /// header also closes it. Example: for a header spanning x 0 to 160, the box covers x 140
        /// to 157 and y from the header top plus 5 to plus 22, which includes the drawn × at 142.
        /// </summary>
        private void OnTabMouseDown(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < _tabControl.TabPages.Count; i++)
            {
                var closeRect = new Rectangle(
                    _tabControl.GetTabRect(i).Right - 20,
                    _tabControl.GetTabRect(i).Y + 5,
                    18, 18);

                if (closeRect.Contains(e.Location))
                {
                    CloseTab(i);
                    return;
                }
            }

            if (e.Button == MouseButtons.Middle)
            {
                for (int i = 0; i < _tabControl.TabPages.Count; i++)
                {
                    if (_tabControl.GetTabRect(i).Contains(e.Location))
                    {
                        CloseTab(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// OpenNewTab makes the browser the only control on its page, so Controls[0] is it. This
        /// returns null when no tab is selected or the page holds no browser.
        /// </summary>
        private ChromiumWebBrowser CurrentBrowser
        {
            get
            {
                if (_tabControl.SelectedTab != null && _tabControl.SelectedTab.Controls.Count > 0)
                {
                    return _tabControl.SelectedTab.Controls[0] as ChromiumWebBrowser;
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a browser docked into a new tab page and wires its handlers, then appends and
        /// selects the page. Callers can therefore reach the new browser through CurrentBrowser
        /// right after this returns.
        /// </summary>
        internal void OpenNewTab(string url, string title)
        {
            var browser = new ChromiumWebBrowser(url) { Dock = DockStyle.Fill };
            browser.LifeSpanHandler = new InPlaceLifeSpanHandler();
            browser.DownloadHandler = new LauncherDownloadHandler();

            // After each http or https main-frame load, compares the gfx cookie with _graphicsMode
            // as it is at that moment. Example: mode "2d" with cookie gfx=3d sets the cookie to
            // 2d, posts version=false and reloads. After the reload the cookie matches, so no
            // further request is sent.
            browser.FrameLoadEnd += (b, args) =>
            {
                if (args.Frame != null && args.Frame.IsMain)
                {
                    try
                    {
                        var frameUrl = args.Frame.Url ?? "";
                        if (frameUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            args.Frame.ExecuteJavaScriptAsync(
                                "(function(){"
                                + "var expected='" + _graphicsMode + "',"
                                + "m=document.cookie.match(/(?:^|;\\s*)gfx=([^;]+)/),"
                                + "current=m?decodeURIComponent(m[1]):'';"
                                + "if(current!==expected){"
                                + "document.cookie='gfx='+expected+';path=/;max-age=31536000';"
                                + "var x=new XMLHttpRequest();x.open('POST','/api/',true);"
                                + "x.setRequestHeader('Content-Type','application/x-www-form-urlencoded');"
                                + "x.onreadystatechange=function(){if(x.readyState===4){location.reload();}};"
                                + "x.send('action=change_version&version='+(expected==='3d'?'true':'false'));"
                                + "}})();",
                                "about:blank", 0);
                        }
                    }
                    catch { }
                }
            };

            browser.TitleChanged += (b, args) =>
            {
                // TitleChanged fires off the UI thread, so the tab is renamed through BeginInvoke.
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (browser.IsDisposed) return;
                        var tab = browser.Parent as TabPage;
                        if (tab != null && !string.IsNullOrEmpty(args.Title))
                        {
                            // Titles longer than 30 characters are cut to the first 30 with no
                            // ellipsis. OnTabDrawItem still adds its own ellipsis if the text
                            // doesn't fit.
                            tab.Text = args.Title.Length > 30 ? args.Title.Substring(0, 30) : args.Title;
                        }
                    }));
                }
                catch { }
            };

            var tabPage = new TabPage(title) { BackColor = Color.FromArgb(40, 40, 40) };
            tabPage.Controls.Add(browser);
            _tabControl.TabPages.Add(tabPage);
            _tabControl.SelectedTab = tabPage;
        }

        private void CloseCurrentTab()
        {
            if (_tabControl.SelectedTab != null)
            {
                CloseTab(_tabControl.SelectedIndex);
            }
        }

        /// <summary>
        /// Ignores out-of-range indices and never removes the last tab. The page is removed at
        /// once, but its browsers and the page are disposed on a later message-loop turn through
        /// BeginInvoke, after the handler that asked for the close, such as the tab control's
        /// MouseDown, has returned.
        /// </summary>
        private void CloseTab(int index)
        {
            if (index < 0 || index >= _tabControl.TabPages.Count) return;
            if (_tabControl.TabPages.Count <= 1) return;

            var tab = _tabControl.TabPages[index];
            if (tab == _gameTab) _gameTab = null;
            _tabControl.TabPages.RemoveAt(index);

            this.BeginInvoke(new Action(() =>
            {
                foreach (Control ctrl in tab.Controls)
                {
                    var b = ctrl as ChromiumWebBrowser;
                    if (b != null && !b.IsDisposed) b.Dispose();
                }
                tab.Dispose();
            }));
        }

        /// <summary>
        /// Uses the game tab if it is still open, otherwise the selected tab. A reused game tab is
        /// not navigated, so url is ignored there, while another tab loads url and a tab without a
        /// browser gets a new tab. The target then becomes _gameTab and is titled Jouer until the
        /// page sets a title. Every other tab is then closed from the highest index down, so each
        /// removal leaves the indices still to visit unchanged.
        /// </summary>
        private void OpenGameInCurrentTab(string url)
        {
            bool reuseTab = _gameTab != null && _tabControl.TabPages.Contains(_gameTab);
            TabPage target = reuseTab ? _gameTab : _tabControl.SelectedTab;
            ChromiumWebBrowser b = null;

            if (target != null)
            {
                _tabControl.SelectedTab = target;
                if (target.Controls.Count > 0)
                {
                    b = target.Controls[0] as ChromiumWebBrowser;
                }
            }

            if (b == null)
            {
                OpenNewTab(url, "Jouer");
                target = _tabControl.SelectedTab;
            }
            else if (!reuseTab)
            {
                b.Load(url);
            }

            _gameTab = target;
            if (target != null)
            {
                target.Text = "Jouer";
                for (int i = _tabControl.TabPages.Count - 1; i >= 0; i--)
                {
                    if (_tabControl.TabPages[i] != target)
                        CloseTab(i);
                }
                _tabControl.SelectedTab = target;
            }
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from another thread. Game URLs go to the
        /// single game tab, and any other URL opens a new tab.
        /// </summary>
        private void OnPopupNewTab(string url)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(OnPopupNewTab), url);
                return;
            }
            if (IsGameUrl(url))
            {
                OpenGameInCurrentTab(url);
            }
            else
            {
                OpenNewTab(url, "Nouvel onglet");
            }
        }

        private static bool IsGameUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;
            string path = uri.AbsolutePath.TrimEnd('/');
            return path.EndsWith("/map-revolution", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/map_revolution", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/map_revolution.php", StringComparison.OrdinalIgnoreCase);
        }

        private string BuildUrl(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return _homeUrl;
            return _homeUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }

        /// <summary>
        /// Every label except Jouer loads into the current tab, including the game tab when that
        /// one is selected. A new tab opens only when no browser is selected.
        /// </summary>
        private void NavigateOrOpen(string url, string label)
        {
            if (label == "Jouer")
            {
                OpenGameInCurrentTab(url);
                return;
            }
            var b = CurrentBrowser;
            if (b != null)
            {
                b.Load(url);
            }
            else
            {
                OpenNewTab(url, label);
            }
        }

        /// <summary>
        /// The border style and window state are saved by ToggleFullscreen on entry and restored on
        /// exit.
        /// </summary>
        private bool _fullscreen = false;
        private FormBorderStyle _prevBorder;
        private FormWindowState _prevState;

        /// <summary>
        /// F5 reloads the page, and Ctrl+F5 passes true to Reload to bypass the cache. Esc is
        /// handled only while in fullscreen and otherwise passes through. Ctrl+T opens a home tab.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                var b = CurrentBrowser;
                if (b != null) b.Reload(e.Control);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F11)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && _fullscreen)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
            else if (e.Alt && e.KeyCode == Keys.Left)
            {
                var b = CurrentBrowser;
                if (b != null && b.CanGoBack) b.Back();
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.W)
            {
                CloseCurrentTab();
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.T)
            {
                OpenNewTab(_homeUrl, "Accueil");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Going to Normal before removing the border and maximising again makes Windows recompute
        /// the maximised bounds for a borderless window, so the form covers the taskbar. Exiting
        /// restores the saved border first, then the saved state.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!_fullscreen)
            {
                _prevBorder = FormBorderStyle;
                _prevState = WindowState;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                _fullscreen = true;
            }
            else
            {
                FormBorderStyle = _prevBorder;
                WindowState = _prevState;
                _fullscreen = false;
            }
        }

        /// <summary>
        /// A user close (title-bar X or Alt+F4) with more than one tab only closes the current tab.
        /// Any other close, including the last tab or Application.Exit, unsubscribes from the
        /// static event, stops the timer and disposes every browser. It then kills the process, so
        /// later shutdown steps don't run.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && _tabControl.TabPages.Count > 1)
            {
                e.Cancel = true;
                CloseCurrentTab();
            }
            else
            {
                PopupService.RequestNewTab -= OnPopupNewTab;
                try { _statsTimer?.Stop(); }
                catch { }
                foreach (TabPage tab in _tabControl.TabPages)
                {
                    foreach (Control ctrl in tab.Controls)
                    {
                        var b = ctrl as ChromiumWebBrowser;
                        if (b != null && !b.IsDisposed) b.Dispose();
                    }
                }
                try { Process.GetCurrentProcess().Kill(); }
                catch { }
            }
        }
    }
}
