// Stand-in for CefSharp, the embedded Chromium browser, which is Windows-native (libcef) and can't
// run here. It holds only the members that the launcher calls. It renders nothing and has no
// script engine: it fetches each address with a plain HTTP GET, reports the page's <title>, keeps
// the history, hands attachments to the download handler and paints its address and title as text.
// As the engine does, it raises TitleChanged and FrameLoadEnd on a thread of its own, not the UI's.
// Scripts and cookie calls are written to standard output, one line each, a script with the page it
// runs in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IBrowser
    {
    }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; }
    }

    public class TitleChangedEventArgs : EventArgs
    {
        public TitleChangedEventArgs(string title)
        {
            Title = title;
        }

        public string Title { get; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }

    public interface ILifeSpanHandler
    {
        /// <summary>Called when a page asks for a popup to targetUrl; true cancels the popup window.</summary>
        bool OnBeforePopup(IBrowser browser, string targetUrl);
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
    }

    public interface IBeforeDownloadCallback
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface ICookieManager
    {
        Task<int> DeleteCookiesAsync(string url, string name);
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            var switches = new List<string>();
            foreach (var arg in settings.CefCommandLineArgs) switches.Add(arg.Key + "=" + arg.Value);
            Console.WriteLine("Cef.Initialize: cache=" + settings.CachePath + " " + string.Join(" ", switches));
            return true;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return new CookieManager();
        }

        // The stand-in keeps no cookies, so there is never one to delete.
        private sealed class CookieManager : ICookieManager
        {
            public Task<int> DeleteCookiesAsync(string url, string name)
            {
                Console.WriteLine("DeleteCookiesAsync: url='" + url + "' name='" + name + "'");
                return Task.FromResult(0);
            }
        }
    }

    internal sealed class Frame : IFrame
    {
        public Frame(string url)
        {
            Url = url;
        }

        public bool IsMain => true;
        public string Url { get; }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine)
        {
            Console.WriteLine("ExecuteJavaScriptAsync: " + code);
        }
    }

    internal sealed class BeforeDownloadCallback : IBeforeDownloadCallback
    {
        private readonly byte[] _body;

        public BeforeDownloadCallback(byte[] body)
        {
            _body = body;
        }

        public bool IsDisposed { get; private set; }

        public void Continue(string downloadPath, bool showDialog)
        {
            IsDisposed = true;
            if (showDialog)
            {
                using (var dialog = new SaveFileDialog { FileName = downloadPath })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    downloadPath = dialog.FileName;
                }
            }
            File.WriteAllBytes(downloadPath, _body);
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IBrowser
    {
        private readonly List<string> _history = new List<string>();
        private int _index = -1;
        private string _title = "";

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public bool IsBrowserInitialized { get; private set; }
        public bool CanGoBack => _index > 0;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitialized = true;
            Load(Address);
        }

        public void Load(string url)
        {
            Address = url;
            if (!IsHandleCreated) return;
            Fetch(url, false, () =>
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(url);
                _index = _history.Count - 1;
            });
        }

        public void Back()
        {
            if (CanGoBack) Fetch(_history[_index - 1], false, () => _index--);
        }

        public void Reload(bool ignoreCache)
        {
            if (_index >= 0) Fetch(_history[_index], ignoreCache, () => { });
        }

        public void ExecuteScriptAsync(string script)
        {
            Console.WriteLine("ExecuteScriptAsync: " + script + " (in " + Address + ")");
        }

        /// <summary>There is no script engine, so every evaluation fails.</summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            Console.WriteLine("EvaluateScriptAsync: " + script);
            return Task.FromResult(new JavascriptResponse { Success = false });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var brush = new SolidBrush(ForeColor))
            {
                e.Graphics.DrawString(_title + "\n" + Address, Font, brush, 10, 10);
            }
        }

        /// <summary>
        /// GETs url off the UI thread, then on it either hands an attachment to the download
        /// handler or commits the page: history, address, title; then, off it again, the title's
        /// change and the main frame's load end.
        /// </summary>
        private void Fetch(string url, bool ignoreCache, Action commit)
        {
            Task.Run(() =>
            {
                string title = url;
                string attachment = null;
                byte[] body = null;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.KeepAlive = false;
                    if (ignoreCache) request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    using (var response = request.GetResponse())
                    using (var buffer = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(buffer);
                        body = buffer.ToArray();
                        string disposition = response.Headers["Content-Disposition"];
                        var parsed = disposition == null ? null : new ContentDisposition(disposition);
                        if (parsed != null && !parsed.Inline) attachment = parsed.FileName ?? "";
                    }
                    var match = Regex.Match(Encoding.UTF8.GetString(body), "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (match.Success && match.Groups[1].Value.Trim().Length > 0)
                        title = WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
                }
                catch (Exception)
                {
                    // A failed fetch still commits, with the url as its title.
                }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed) return;
                        if (attachment != null)
                        {
                            DownloadHandler?.OnBeforeDownload(this, new DownloadItem { SuggestedFileName = attachment }, new BeforeDownloadCallback(body));
                            return;
                        }
                        commit();
                        Address = url;
                        _title = title;
                        Invalidate();
                        Task.Run(() =>
                        {
                            TitleChanged?.Invoke(this, new TitleChangedEventArgs(title));
                            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new Frame(url)));
                        });
                    }));
                }
                catch (InvalidOperationException)
                {
                    // The browser was disposed while the page was fetched.
                }
            });
        }
    }
}
