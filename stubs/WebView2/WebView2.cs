// Substituto do Microsoft Edge WebView2 (stubs/WebView2): só os membros que o MainWindow chama.
// O renderizador da Microsoft não roda fora do Windows; aqui o "navegador" é qualquer browser:
// Navigate abre um servidor HTTP em 127.0.0.1 (porta em HIPPO_WEBVIEW_PORT), cada GET passa pelo
// WebResourceRequested do app e o window.chrome.webview do painel vira POST (mensagens pro app)
// e um fluxo de server-sent events (mensagens do app pro painel).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null,
            bool allowSingleSignOnUsingOSPrimaryAccount = false, object customSchemeRegistrations = null) { }
    }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folder) { }
        public static string GetAvailableBrowserVersionString() { return "substituto-127.0.0.1"; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, Headers = headers ?? string.Empty };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content; public int StatusCode; public string Headers;
    }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Json;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString()
        {
            var s = new JavaScriptSerializer().DeserializeObject(Json) as string;
            if (s == null) throw new ArgumentException("A mensagem não é um texto.");
            return s;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2 : IDisposable
    {
        const string Js = "/__webview2.js", Post = "/__webview2/post", Events = "/__webview2/events";
        const string Script =
            "(function(){var ls=[];var es=new EventSource('" + Events + "');" +
            "es.onmessage=function(e){var d=JSON.parse(e.data);ls.slice().forEach(function(f){f({data:d});});};" +
            "window.chrome=window.chrome||{};window.chrome.webview={" +
            "postMessage:function(m){fetch('" + Post + "',{method:'POST',body:JSON.stringify(m)});}," +
            "addEventListener:function(t,f){if(t==='message')ls.push(f);}," +
            "removeEventListener:function(t,f){var i=ls.indexOf(f);if(i>=0)ls.splice(i,1);}};})();";

        readonly SynchronizationContext ui;
        readonly List<BlockingCollection<string>> clients = new List<BlockingCollection<string>>();
        HttpListener listener;
        string origin, page;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        internal event Action<string> AddressChanged;

        internal CoreWebView2() { ui = SynchronizationContext.Current ?? new SynchronizationContext(); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            origin = u.GetLeftPart(UriPartial.Authority) + "/";
            page = uri;
            if (listener == null)
            {
                string port = Environment.GetEnvironmentVariable("HIPPO_WEBVIEW_PORT");
                string root = "http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? "7474" : port);
                listener = new HttpListener();
                listener.Prefixes.Add(root + "/");
                listener.Start();
                new Thread(Accept) { IsBackground = true, Name = "webview2-substituto" }.Start();
                string address = root + u.PathAndQuery;
                Console.WriteLine("Hippo Optimizer: abra a interface em " + address);
                AddressChanged?.Invoke(address);
            }
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (clients) foreach (var c in clients) c.TryAdd(json);
        }

        void Accept()
        {
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => { try { Handle(ctx); } catch { try { ctx.Response.Abort(); } catch { } } });
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            var res = ctx.Response;
            if (path == Js) { Write(res, 200, "text/javascript; charset=utf-8", Encoding.UTF8.GetBytes(Script)); return; }
            if (path == Post && ctx.Request.HttpMethod == "POST")
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Write(res, 204, null, new byte[0]);
                ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Json = body, Source = page }), null);
                return;
            }
            if (path == Events) { Stream(res); return; }

            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = origin + ctx.Request.Url.PathAndQuery.TrimStart('/') } };
            ui.Send(_ => WebResourceRequested?.Invoke(this, args), null);
            var response = args.Response;
            if (response == null) { Write(res, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found")); return; }
            byte[] data = new byte[0];
            if (response.Content != null) using (var ms = new MemoryStream()) { response.Content.CopyTo(ms); data = ms.ToArray(); }
            string type = null;
            foreach (string line in response.Headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = line.IndexOf(':');
                if (i <= 0) continue;
                string name = line.Substring(0, i).Trim(), value = line.Substring(i + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { type = value; continue; }
                // as requisições do próprio substituto (POST e eventos) são do mesmo endereço
                if (name.Equals("Content-Security-Policy", StringComparison.OrdinalIgnoreCase)) value = Regex.Replace(value, "connect-src [^;]*", "connect-src 'self'");
                res.Headers[name] = value;
            }
            if (type != null && type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            {
                string html = Encoding.UTF8.GetString(data);
                int h = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                string tag = "<script src=\"" + Js + "\"></script>";
                html = h >= 0 ? html.Insert(h + 6, tag) : tag + html;
                data = Encoding.UTF8.GetBytes(html);
            }
            Write(res, response.StatusCode, type, data);
        }

        static void Write(HttpListenerResponse res, int status, string type, byte[] data)
        {
            res.StatusCode = status;
            if (type != null) res.ContentType = type;
            res.ContentLength64 = data.Length;
            if (data.Length > 0) res.OutputStream.Write(data, 0, data.Length);
            res.Close();
        }

        void Stream(HttpListenerResponse res)
        {
            var q = new BlockingCollection<string>();
            res.ContentType = "text/event-stream";
            res.Headers["Cache-Control"] = "no-cache";
            res.SendChunked = true;
            lock (clients) clients.Add(q);
            try
            {
                var o = res.OutputStream;
                byte[] hello = Encoding.UTF8.GetBytes(": ok\n\n");
                o.Write(hello, 0, hello.Length); o.Flush();
                ui.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
                while (listener != null)
                {
                    string m;
                    if (!q.TryTake(out m, 15000)) m = null;
                    byte[] b = Encoding.UTF8.GetBytes(m == null ? ": ping\n\n" : "data: " + m + "\n\n");
                    o.Write(b, 0, b.Length); o.Flush();
                }
            }
            catch { }
            finally { lock (clients) clients.Remove(q); try { res.Close(); } catch { } }
        }

        public void Dispose()
        {
            var l = listener; listener = null;
            try { if (l != null) l.Close(); } catch { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>O controle mostra na janela o endereço onde a interface abre.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public WebView2() { ForeColor = Color.FromArgb(248, 243, 245); Font = new Font("Segoe UI", 12f); Text = "Abrindo a interface..."; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.AddressChanged += a => { Text = "A interface do Hippo Optimizer está aberta no navegador:\n\n" + a; Invalidate(); };
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) { CoreWebView2.Dispose(); CoreWebView2 = null; }
            base.Dispose(disposing);
        }
    }
}
