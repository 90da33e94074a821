/*
 * Hosts a web user interface in a Windows Forms window through WebView2 and serves every page from
 * resources embedded in the assembly under a fixed origin. Startup looks for the WebView2 runtime
 * in three ways: the API version, the registry and the install folders. It then builds the browser
 * control from the evergreen install or a versioned folder, and otherwise falls back to an install
 * prompt or a download-and-reinstall repair. Page messages go to Bridge.Receive, while Bridge.Send
 * points at SendToUi, which queues JSON until a navigation completes. Closing to the tray disposes
 * the browser control and ShowFromTray rebuilds it, while global hotkeys on the window handle stay
 * active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Ixnero
{
    public class MainWindow : Form
    {
        /// <summary>
        /// Prefix that every intercepted request, allowed navigation and accepted message source is
        /// checked against; requests under it are answered by Serve from embedded resources.
        /// </summary>
        public const string Origin = "https://app.hippo/";
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed window.
        /// </summary>
        public static MainWindow Instance;
        /// <summary>
        /// JSON messages waiting for the page to finish a navigation; SendToUi caps it at 200
        /// entries and drops anything beyond, and both queue users lock on it.
        /// </summary>
        readonly Queue<string> pending = new Queue<string>();
        WebView2 web;
        NotifyIcon tray;
        TrayPanel panel;
        /// <summary>
        /// reallyClose makes OnFormClosing close instead of hiding to the tray; webReady is set by
        /// NavigationCompleted and cleared by DropWeb; lastMin holds the last minimized state
        /// OnResize acted on.
        /// </summary>
        bool reallyClose, webReady, lastMin;
        /// <summary>
        /// Read once in OnShown to decide between hiding at once and creating the browser control.
        /// </summary>
        readonly bool startHidden;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);

        /// <summary>
        /// Client key name used both to read the registered runtime version and to find the
        /// registration entries that ClearGhostRegistration deletes.
        /// </summary>
        const string RuntimeId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        // O System.Windows.Forms do Mono não tem DeviceDpi: lá vale o DPI da tela.
        new int DeviceDpi
        {
            // Falls back to the horizontal DPI of a Graphics for this form when the base DeviceDpi
            // member cannot be bound on the running framework.
            get { try { return FormDpi(); } catch (MissingMethodException) { using (var g = CreateGraphics()) return (int)g.DpiX; } }
        }
        /// <summary>
        /// NoInlining keeps the base.DeviceDpi reference in its own method, so a missing member
        /// raises MissingMethodException at this call, where the getter can catch it, instead of
        /// breaking the getter itself.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        int FormDpi() { return base.DeviceDpi; }

        /// <summary>
        /// Default size is 92% of the primary working area, capped at 1280x820 scaled by DPI; for
        /// example, at 96 DPI on a 1920x1040 area it gives min(1766,1280) x min(956,820) =
        /// 1280x820, with a minimum of 1040x660.
        /// </summary>
        public MainWindow(bool hidden)
        {
            Instance = this;
            startHidden = hidden;
            Text = "Hippo Optimizer";
            BackColor = Plum;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            var wa = Screen.PrimaryScreen.WorkingArea;
            float g = this.DeviceDpi / 96f;
            int w = (int)Math.Min(wa.Width * 0.92, 1280 * g);
            int h = (int)Math.Min(wa.Height * 0.92, 820 * g);
            Size = new Size(w, h);
            MinimumSize = new Size((int)Math.Min(wa.Width, 1040 * g), (int)Math.Min(wa.Height, 660 * g));
            // A saved "window.size" overrides the default without centering; any failure is
            // ignored so a bad value cannot stop construction.
            try { string wSz = Settings.Get("window.size", ""); if (wSz.Length > 0) ApplySize(wSz, false); }
            catch { }
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
            // Wired before the browser exists so anything sent early lands in the pending queue
            // through SendToUi.
            Bridge.Send = SendToUi;
            BuildTray();
            // A hidden start stays minimized and off the taskbar; OnShown then hides the window
            // and never creates the browser control.
            if (hidden)
            {
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Posted to the message loop rather than run inline; hotkeys belong to a window
            // handle, so they are registered again for each new handle.
            try { this.BeginInvoke(new Action(ApplyHotkeys)); } catch { }
            base.OnHandleCreated(e);
            // Runs after the base call so Handle refers to the newly created window.
            DarkTitleBar(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (startHidden)
            {
                // With a hidden start the browser control is never built here; ShowFromTray
                // creates it later.
                Hide();
                SelfLite.WindowHidden = true;
                SelfLite.TrimSoon();
            }
            else CreateWeb();
        }

        // --- WebView2 ----------------------------------------------------

        static string ProcArch()
        {
            // Returns "arm64" only when the environment variable says ARM64, and otherwise goes by
            // process bitness, so a 32-bit process on 64-bit Windows gets "x86"; the result
            // selects loader folders and installer downloads.
            string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? string.Empty).ToUpperInvariant();
            if (arch == "ARM64") return "arm64";
            return Environment.Is64BitProcess ? "x64" : "x86";
        }

        /// <summary>
        /// Checks runtimes\win-{arch}\native, then {arch}, then the executable folder, and returns
        /// the first one holding WebView2Loader.dll; for x64 that is runtimes\win-x64\native first,
        /// and the executable folder when none match.
        /// </summary>
        static string LoaderDir()
        {
            string exeDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string arch = ProcArch();
            foreach (var dir in new[] { Path.Combine(exeDir, "runtimes", "win-" + arch, "native"), Path.Combine(exeDir, arch), exeDir })
                if (File.Exists(Path.Combine(dir, "WebView2Loader.dll"))) return dir;
            return exeDir;
        }

        static string RegistryRuntimeVersion()
        {
            string[] keys =
            {
                "SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\" + RuntimeId,
                "SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\" + RuntimeId
            };
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (var path in keys)
            {
                try
                {
                    using (var b = RegistryKey.OpenBaseKey(hive, view))
                    using (var k = b.OpenSubKey(path))
                    {
                        string pv = k == null ? null : k.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return pv;
                    }
                }
                catch { }
            }
            return null;
        }

        static string RuntimeFolderOnDisk()
        {
            var roots = new List<string>();
            foreach (var f in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                if (!string.IsNullOrEmpty(f)) roots.Add(Path.Combine(f, "Microsoft", "EdgeWebView", "Application"));
            string best = null;
            Version bestVer = null;
            foreach (var root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (var dir in Directory.GetDirectories(root))
                    {
                        Version v;
                        if (!Version.TryParse(Path.GetFileName(dir), out v)) continue;
                        if (!File.Exists(Path.Combine(dir, "msedgewebview2.exe"))) continue;
                        if (bestVer == null || v > bestVer) { bestVer = v; best = dir; }
                    }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// Unwraps one level of AggregateException and formats "TypeName (0xHHHHHHHH): message"; an
        /// HResult of -2147467259 prints as 80004005.
        /// </summary>
        static string Short(Exception ex)
        {
            if (ex == null) return string.Empty;
            var x = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
            return x.GetType().Name + " (0x" + x.HResult.ToString("X8") + "): " + x.Message;
        }

        /// <summary>
        /// The web field is assigned before the first await, so a repeated call, such as from
        /// ShowFromTray during initialization, returns early instead of building a second control.
        /// </summary>
        async void CreateWeb()
        {
            if (web != null) return;
            string dir = null, ver = null, regVer = null, diskDir = null, loader = null;
            try
            {
                dir = LoaderDir();
                loader = Path.Combine(dir, "WebView2Loader.dll");
                // Preloads the loader with the altered search path so its own dependencies resolve
                // from its folder; a failed load is only logged and the steps that follow still
                // run.
                if (File.Exists(loader) && LoadLibraryExW(loader, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero)
                    Log.Write("WebView2: LoadLibrary falhou (" + Marshal.GetLastWin32Error() + ") em " + loader);
                // Set before any environment is created so WebView2 uses the loader from the
                // chosen folder.
                try { CoreWebView2Environment.SetLoaderDllFolderPath(dir); } catch (Exception ex) { Log.Write("WebView2: SetLoaderDllFolderPath: " + Short(ex)); }
                Exception apiErr = null;
                try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch (Exception ex) { apiErr = ex; }
                regVer = RegistryRuntimeVersion();
                diskDir = RuntimeFolderOnDisk();
                Log.Write("WebView2: processo " + ProcArch() + (Environment.Is64BitOperatingSystem ? " (Windows 64)" : " (Windows 32)") +
                    ", api=" + (ver ?? "-") + (apiErr != null ? (" [" + Short(apiErr) + "]") : string.Empty) +
                    ", registro=" + (regVer ?? "-") + ", pasta=" + (diskDir ?? "-") + ", loader=" + dir);
                // The runtime counts as missing only when all three probes come up empty; any one
                // result moves on to creating the control.
                if (string.IsNullOrEmpty(ver) && regVer == null && diskDir == null)
                {
                    MissingRuntime();
                    return;
                }
                // The control is added to the form before any await so it has a parent while it
                // initializes.
                web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Plum };
                Controls.Add(web);
                Directory.CreateDirectory(Paths.WebViewDir);
                CoreWebView2Environment env = null;
                Exception tried = null;
                string mode = null;
                // The evergreen runtime is tried first, only when the API reported a version; a
                // failure is kept in tried and env is reset so the folder fallback runs.
                if (!string.IsNullOrEmpty(ver))
                {
                    try
                    {
                        env = await CoreWebView2Environment.CreateAsync(null, Paths.WebViewDir, Options());
                        await web.EnsureCoreWebView2Async(env);
                        mode = "evergreen";
                    }
                    catch (Exception ex) { tried = ex; env = null; Log.Write("WebView2: modo normal falhou: " + ex); }
                }
                if (env == null && diskDir != null)
                {
                    // After a failed evergreen attempt, a new control replaces the old one, so the
                    // folder environment is not applied to a control that already received another
                    // environment.
                    if (tried != null)
                    {
                        Controls.Remove(web);
                        try { web.Dispose(); } catch { }
                        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Plum };
                        Controls.Add(web);
                    }
                    env = await CoreWebView2Environment.CreateAsync(diskDir, Paths.WebViewDir, Options());
                    await web.EnsureCoreWebView2Async(env);
                    mode = "pasta " + diskDir;
                }
                // With no environment, this throws the evergreen error if there was one, else the
                // API error, else a generic one; errors from the folder attempt reach the catch
                // directly, and StartupError shows them.
                if (env == null) throw tried ?? apiErr ?? new Exception("O WebView2 não respondeu.");
                Log.Write("WebView2: aberto (" + mode + ")");
                SetupWeb(env);
            }
            catch (Exception ex)
            {
                Log.Write("WebView2: " + ex);
                StartupError(ex, ver, regVer, diskDir);
            }
        }

        static CoreWebView2EnvironmentOptions Options()
        {
            // Extra browser switches turn off several features and background networking and limit
            // renderers to one process; the UI language is set to pt-BR.
            return new CoreWebView2EnvironmentOptions(
                "--disable-features=Translate,msSmartScreenProtection,msEdgeEnableNurturingFramework,AutofillServerCommunication " +
                "--disable-background-networking --disable-component-update --renderer-process-limit=1",
                "pt-BR", null, false, null);
        }

        void SetupWeb(CoreWebView2Environment env)
        {
            // Browser chrome, shortcuts, menus, zoom, autofill and host objects are all turned off
            // before the handlers are attached and the first navigation starts.
            var c = web.CoreWebView2;
            var s = c.Settings;
            s.AreDevToolsEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsBuiltInErrorPageEnabled = false;

            // Only URIs under Origin raise WebResourceRequested, so Serve never sees outside
            // addresses.
            c.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);

            c.WebResourceRequested += (s2, a) =>
            {
                // If Serve throws, the error is logged and no Response is set on the request.
                try { a.Response = Serve(env, a.Request.Uri); } catch (Exception ex) { Log.Write("Serve: " + ex.Message); }
            };

            c.NavigationStarting += (s2, a) =>
            {
                // Navigations inside Origin go ahead; any other is cancelled and passed to
                // OpenExternal, which opens only the schemes it allows.
                if (a.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
                a.Cancel = true;
                OpenExternal(a.Uri);
            };
            c.NewWindowRequested += (s2, a) =>
            {
                a.Handled = true;
                OpenExternal(a.Uri);
            };
            c.WebMessageReceived += (s2, a) =>
            {
                // Messages from any other source are dropped; a message that is not a string makes
                // TryGetWebMessageAsString throw, the exception is swallowed, and m stays null.
                if (!a.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
                string m = null;
                try { m = a.TryGetWebMessageAsString(); } catch { }
                if (m != null) Bridge.Receive(m);
            };
            c.ProcessFailed += (s2, a) => Log.Write("WebView2 ProcessFailed: " + a.ProcessFailedKind);
            // Runs after each navigation, so pending messages are flushed on first load and again
            // after any later navigation.
            c.NavigationCompleted += (s2, a) => { webReady = true; FlushPending(); };

            c.Navigate(Origin + "index.html");
        }

        void MissingRuntime()
        {
            // Either answer ends the app; reallyClose keeps OnFormClosing from hiding the window
            // to the tray.
            var r = MessageBox.Show(this,
                "O Hippo Optimizer usa o Microsoft Edge WebView2 (já vem no Windows 11 e na maioria dos Windows 10), " +
                "mas ele não foi encontrado neste PC.\n\n" +
                "Quer abrir a página oficial da Microsoft pra instalar? Depois é só abrir o Hippo de novo.",
                "Hippo Optimizer", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes) Shell.Open("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            reallyClose = true;
            Close();
        }

        void StartupError(Exception ex, string apiVer, string regVer, string diskDir)
        {
            // The repair offer appears only when the short error text contains "RuntimeNotFound";
            // every other failure gets the restart advice.
            bool broken = Short(ex).IndexOf("RuntimeNotFound", StringComparison.OrdinalIgnoreCase) >= 0;
            // The version shown is the API version, else the registry one, else "?"; the suffix
            // tells whether a runtime folder was found on disk.
            string msg = "Não deu pra abrir a interface do Hippo Optimizer.\n\n" +
                "Motivo: " + Short(ex) + "\n" +
                "WebView2: " + (apiVer ?? regVer ?? "?") + (diskDir != null ? " (instalado)" : " (registrado, mas sem arquivos)") + " · processo " + ProcArch() + "\n\n";
            if (broken)
            {
                msg += "O componente WebView2 da Microsoft está quebrado ou foi removido deste Windows.\n\n" +
                    "Quer que o Hippo repare agora? Ele baixa o instalador oficial da Microsoft (cerca de 170 MB, " +
                    "com assinatura conferida), instala e reabre sozinho.\n\nLog: " + Paths.LogFile;
                if (MessageBox.Show(this, msg, "Hippo Optimizer", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                {
                    // The window stays open here; RepairWebView2 replaces its content and closes
                    // it once the repair finishes.
                    RepairWebView2();
                    return;
                }
            }
            else
            {
                msg += "Tenta: reiniciar o PC e abrir o Hippo de novo. Se continuar, manda um print desta janela no suporte do Discord (ou aperte Ctrl+C aqui pra copiar o texto).\n\nLog: " + Paths.LogFile;
                MessageBox.Show(this, msg, "Hippo Optimizer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            reallyClose = true;
            Close();
        }

        static int ClearGhostRegistration()
        {
            // n counts removed keys and also numbers the backup files, so several backups with the
            // same timestamp get distinct names.
            int n = 0;
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string[] names = { "Clients\\" + RuntimeId, "ClientState\\" + RuntimeId, "ClientStateMedium\\" + RuntimeId };
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                var bases = names.Select(x => (view == RegistryView.Registry32 && hive == RegistryHive.LocalMachine ? "SOFTWARE\\Microsoft\\EdgeUpdate\\" : "SOFTWARE\\Microsoft\\EdgeUpdate\\") + x).ToList();
                // The uninstall entry is added to the three EdgeUpdate client keys, giving four
                // candidate paths for each hive and view combination.
                bases.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft EdgeWebView");
                foreach (var path in bases)
                {
                    try
                    {
                        using (var b = RegistryKey.OpenBaseKey(hive, view))
                        using (var k = b.OpenSubKey(path))
                            if (k == null) continue;
                        string root = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                        // reg.exe takes a literal path, so the 32-bit machine view is written with
                        // WOW6432Node inserted; for example, HKLM Registry32 Clients\RuntimeId
                        // exports as
                        // HKLM\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\RuntimeId.
                        string full = root + "\\" + ((view == RegistryView.Registry32 && hive == RegistryHive.LocalMachine)
                            ? path.Replace("SOFTWARE\\", "SOFTWARE\\WOW6432Node\\") : path);
                        Directory.CreateDirectory(Paths.Data);
                        string backup = Path.Combine(Paths.Data, "webview2-registro-" + stamp + "-" + n + ".reg");
                        // The export to a .reg backup in Paths.Data runs before the delete.
                        Shell.Run(Shell.Sys("reg.exe"), "export \"" + full + "\" \"" + backup + "\" /y", 15000, false);
                        using (var b = RegistryKey.OpenBaseKey(hive, view))
                            b.DeleteSubKeyTree(path, false);
                        Log.Write("WebView2 reparo: registro fantasma removido " + full + " (backup " + backup + ")");
                        n++;
                    }
                    catch (Exception ex) { Log.Write("WebView2 reparo: não removeu " + path + ": " + ex.Message); }
                }
            }
            return n;
        }

        void RepairWebView2()
        {
            // The architecture from ProcArch picks both the temp file name and the download link,
            // with x64 as the default.
            string file = Path.Combine(Path.GetTempPath(), ProcArch() == "arm64" ? "MicrosoftEdgeWebView2RuntimeInstallerARM64.exe" : ProcArch() == "x86" ? "MicrosoftEdgeWebView2RuntimeInstallerX86.exe" : "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
            string url = ProcArch() == "arm64" ? "https://go.microsoft.com/fwlink/?linkid=2099616"
                       : ProcArch() == "x86"   ? "https://go.microsoft.com/fwlink/?linkid=2099617"
                       : "https://go.microsoft.com/fwlink/?linkid=2124701";
            var lbl = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(244, 244, 247), Font = new Font("Segoe UI", 12f),
                Text = "Reparando o WebView2...\n\nBaixando o instalador oficial da Microsoft (cerca de 170 MB). Pode levar alguns minutos." };
            // The broken browser control, if any, is disposed and replaced by a progress label for
            // the rest of the repair.
            if (web != null) { Controls.Remove(web); try { web.Dispose(); } catch { } web = null; }
            Controls.Add(lbl);
            Text = "Hippo Optimizer - reparando o WebView2...";
            Cursor = Cursors.WaitCursor;
            // Label updates are posted to the UI thread; if posting fails, for example because the
            // window is gone, the update is dropped.
            Action<string> say = t => { try { this.BeginInvoke(new Action(() => lbl.Text = t)); } catch { } };
            Task.Run(() =>
            {
                string err = null; int exit = -1;
                try
                {
                    // This sets TLS 1.2 for the whole process before the download starts.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.DownloadProgressChanged += (s2, e2) => say.Invoke("Reparando o WebView2...\n\nBaixando o instalador oficial da Microsoft: " + e2.ProgressPercentage + "%");
                        // Wait blocks the worker thread until the file is saved; a failure arrives
                        // as an AggregateException, and the catch below unwraps it.
                        wc.DownloadFileTaskAsync(new Uri(url), file).Wait();
                    }
                    // Reads the signer certificate from the downloaded file's signature; a file
                    // with no signature throws here, and the check only looks for the text in
                    // Subject.
                    var sig = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file));
                    if (sig.Subject.IndexOf("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
                        throw new Exception("o arquivo baixado não é assinado pela Microsoft");
                    // Registry cleanup runs only when no runtime folder exists, which is the case
                    // of a registration without files.
                    if (RuntimeFolderOnDisk() == null)
                    {
                        say.Invoke("Reparando o WebView2...\n\nLimpando o registro quebrado (com backup)...");
                        ClearGhostRegistration();
                    }
                    say.Invoke("Reparando o WebView2...\n\nInstalando. Não feche esta janela.");
                    Log.Write("WebView2 reparo: instalando " + file);
                    var psi = new System.Diagnostics.ProcessStartInfo(file, "/silent /install") { UseShellExecute = false };
                    using (var p = System.Diagnostics.Process.Start(psi))
                    {
                        // Waits at most 900000 ms, 15 minutes; if the installer is still running,
                        // reading ExitCode throws and the catch handles it.
                        p.WaitForExit(900000); exit = p.ExitCode;
                        Log.Write("WebView2 reparo: código " + exit);
                    }
                    // Success is judged by a runtime folder appearing, not by the exit code; an
                    // exit of -1 would print as 0xFFFFFFFF.
                    if (RuntimeFolderOnDisk() == null)
                        throw new Exception("o instalador terminou (código 0x" + exit.ToString("X8") + ") mas os arquivos do WebView2 não apareceram");
                }
                catch (Exception ex) { var x = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex; err = x.Message; Log.Write("WebView2 reparo falhou: " + ex); }
                // The installer is deleted whether the repair succeeded or failed.
                try { File.Delete(file); } catch { }
                this.BeginInvoke(new Action(() =>
                {
                    Cursor = Cursors.Default;
                    if (err != null)
                    {
                        MessageBox.Show(this, "Não deu pra reparar sozinho: " + err + "\n\nManda um print desta janela e o arquivo " + Paths.LogFile + " no suporte do Discord.", "Hippo Optimizer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        reallyClose = true;
                        Close();
                        return;
                    }
                    MessageBox.Show(this, "WebView2 reparado. O Hippo vai abrir de novo.", "Hippo Optimizer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // cmd pings localhost four times, about three seconds, before starting the
                    // executable, so the new instance starts after the Close that follows.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & start \"\" \"" + System.Windows.Forms.Application.ExecutablePath + "\"") { CreateNoWindow = true, UseShellExecute = false }); } catch { }
                    reallyClose = true;
                    Close();
                }));
            });
        }

        public static void OpenExternal(string uri)
        {
            // Only https and one custom scheme are opened; anything else, including plain http, is
            // ignored.
            if (string.IsNullOrEmpty(uri)) return;
            if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("discord://", StringComparison.OrdinalIgnoreCase))
                Shell.Open(uri);
        }

        // --- recursos embutidos --------------------------------------------

        static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" },
            { ".png", "image/png" },
            { ".svg", "image/svg+xml" },
            { ".webp", "image/webp" },
            { ".woff2", "font/woff2" },
            { ".json", "application/json" },
            { ".ico", "image/x-icon" }
        };

        public static byte[] Resource(string path)
        {
            // The resource name is the request path with "ui/" in front, so "css/app.css" is
            // looked up as "ui/css/app.css"; a missing resource gives null.
            string name = "ui/" + path;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, string uri)
        {
            // Safe to cut by Origin's length because the request filter routes only URIs under
            // Origin here; query and fragment are removed before unescaping.
            string path = uri.Substring(Origin.Length);
            int q = path.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) path = path.Substring(0, q);
            // Unescaping before the ".." check means an encoded "%2E%2E" is rejected too; an empty
            // path becomes index.html.
            path = Uri.UnescapeDataString(path);
            if (path.Length == 0) path = "index.html";
            if (path.Contains("..")) return env.CreateWebResourceResponse(null, 404, "Not Found", "");
            byte[] data = Resource(path);
            if (data == null) return env.CreateWebResourceResponse(null, 404, "Not Found", "");
            string ext = Path.GetExtension(path);
            string mime;
            // Extensions not in Mime are served as application/octet-stream; for example, Origin +
            // "js/main.js?v=3" becomes "js/main.js" with text/javascript.
            if (!Mime.TryGetValue(ext, out mime)) mime = "application/octet-stream";
            string headers = "Content-Type: " + mime + "\r\nCache-Control: no-cache\r\nX-Content-Type-Options: nosniff";
            // Only HTML responses carry a Content-Security-Policy; the rest get just the type,
            // no-cache and nosniff headers joined by CRLF.
            if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                headers += "\r\nContent-Security-Policy: default-src 'self' https://app.hippo; " +
                           "img-src 'self' data: https://cdn.discordapp.com; style-src 'self' 'unsafe-inline'; " +
                           "script-src 'self'; connect-src 'none'; frame-src 'none'; object-src 'none'";
            return env.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", headers);
        }

        // --- ponte ---------------------------------------------------------

        void SendToUi(string json)
        {
            // A message arriving after disposal is dropped; calls from other threads are posted
            // back to the UI thread, so the queue and the control are only touched there.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string>(SendToUi), json); } catch { }
                return;
            }
            // Until the page has loaded, or while the control is gone after DropWeb, messages wait
            // in the queue; the 201st message and later are discarded.
            if (!webReady || web == null || web.CoreWebView2 == null)
            {
                lock (pending) { if (pending.Count < 200) pending.Enqueue(json); }
                return;
            }
            try { web.CoreWebView2.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log.Write("PostWebMessage: " + ex.Message); }
        }

        void FlushPending()
        {
            string[] all;
            // Takes a snapshot and clears the queue under the lock, then resends in the original
            // order; if the page is no longer ready, SendToUi queues them again.
            lock (pending) { all = pending.ToArray(); pending.Clear(); }
            foreach (var m in all) SendToUi(m);
        }

        // --- bandeja -------------------------------------------------------

        static readonly Color Plum = Color.FromArgb(33, 23, 31);

        /// <summary>
        /// Menu renderer that draws every item's text in Fg and takes backgrounds, borders and
        /// separators from the Cols table.
        /// </summary>
        class DarkMenu : ToolStripProfessionalRenderer
        {
            public DarkMenu() : base(new Cols()) { RoundedEdges = true; }
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = Fg;
                base.OnRenderItemText(e);
            }
            static readonly Color Bg = Color.FromArgb(39, 28, 37), Hover = Color.FromArgb(67, 48, 63);
            static readonly Color Fg = Color.FromArgb(248, 243, 245), Sep = Color.FromArgb(67, 48, 63);
            class Cols : ProfessionalColorTable
            {
                public override Color ToolStripDropDownBackground { get { return Bg; } }
                public override Color MenuBorder { get { return Sep; } }
                public override Color MenuItemBorder { get { return Hover; } }
                public override Color MenuItemSelected { get { return Hover; } }
                public override Color ImageMarginGradientBegin { get { return Bg; } }
                public override Color ImageMarginGradientMiddle { get { return Bg; } }
                public override Color ImageMarginGradientEnd { get { return Bg; } }
                public override Color SeparatorDark { get { return Sep; } }
                public override Color SeparatorLight { get { return Bg; } }
            }
        }

        static void DarkTitleBar(IntPtr h)
        {
            try
            {
                int on = 1;
                // A non-zero result from attribute 20 counts as failure, and attribute 19 is then
                // tried with the same value; any exception, such as a missing entry point, is
                // swallowed.
                if (DwmSetWindowAttribute(h, 20, ref on, 4) != 0) DwmSetWindowAttribute(h, 19, ref on, 4);
                int caption = 0x1F1721;    // 0x00BBGGRR: #21171F
                int text = 0xF5F3F8;       // #F8F3F5
                // Colors are passed as 0x00BBGGRR values, as the comments above show for each hex
                // color.
                DwmSetWindowAttribute(h, 35, ref caption, 4);
                DwmSetWindowAttribute(h, 36, ref text, 4);
            }
            catch { }
        }

        void BuildTray()
        {
            // The tray icon is shown at construction, so it exists even when the window starts
            // hidden.
            tray = new NotifyIcon { Text = "Hippo Optimizer", Visible = true };
            // Uses the form icon, else the icon tied to the executable, and
            // SystemIcons.Application if both fail.
            try { tray.Icon = Icon ?? Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { tray.Icon = SystemIcons.Application; }
            var menu = new ContextMenuStrip { Renderer = new DarkMenu(), ShowImageMargin = false, Font = new Font("Segoe UI", 9.5f) };
            menu.Items.Add("Abrir o Hippo", null, delegate { ShowFromTray(); });
            menu.Items.Add("Liberar memória RAM", null, delegate
            {
                // The purge runs on Bg, off the UI thread, and the two freed totals are added; a
                // sum of 0 or less shows the "already free" text.
                Bg.Run(delegate
                {
                    long freed = Booster.PurgeStandby() + Ixnero.MemTools.FlushModified();
                    BeginInvoke(new Action(() =>   // o balão é da thread da janela (no Mono, fora dela não aparece)
                        tray.ShowBalloonTip(3000, "Memória liberada", freed > 0 ? Fmt.Size(freed) + " liberados." : "A memória já estava livre.", ToolTipIcon.Info)));
                });
            });
            menu.Items.Add(new ToolStripSeparator());
            // Exit sets reallyClose first so OnFormClosing ends the app instead of hiding it.
            menu.Items.Add("Sair", null, delegate { reallyClose = true; Close(); });
            foreach (ToolStripItem it in menu.Items) it.Padding = new System.Windows.Forms.Padding(6, 5, 18, 5);
            tray.ContextMenuStrip = menu;
            tray.MouseClick += (s, e) =>
            {
                // Only a left click toggles the panel; right click opens the context menu, and a
                // panel that was disposed is created again.
                if (e.Button != MouseButtons.Left) return;
                if (panel == null || panel.IsDisposed) panel = new TrayPanel(this);
                panel.Toggle();
            };
        }

        public void ShowFromTray()
        {
            // Can be called from any thread; it is posted back to the UI thread before changing
            // the window.
            if (InvokeRequired) { BeginInvoke(new Action(ShowFromTray)); return; }
            ShowInTaskbar = true;
            SelfLite.WindowHidden = false;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // Rebuilds the browser control if DropWeb disposed it; when the control already exists
            // this returns at once.
            CreateWeb();
            Bridge.Emit("refresh", null);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Vai pra bandeja em vez de fechar se o Boost, alguma automação ou os atalhos
            // estiverem ativos (dá pra rodar sem acordar o WebView2).
            bool need = false;
            // Any error while reading these states leaves need false, so the window then closes
            // normally.
            try { need = Booster.AutoGame || Automations.ActiveCount > 0 || Settings.GetBool("hotkeys", false); } catch { }
            // The window hides to the tray only when all four conditions hold: no explicit exit,
            // user-initiated close, the setting (true by default) and some background feature
            // active.
            if (!reallyClose && e.CloseReason == CloseReason.UserClosing && Settings.GetBool("tray.onclose", true) && need)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                DropWeb();
                // The tray balloon tip is shown once ever; the flag is saved before showing it.
                if (!Settings.GetBool("tray.tip.shown", false))
                {
                    Settings.SetBool("tray.tip.shown", true);
                    tray.ShowBalloonTip(4000, "O Hippo tá de olho",
                        "Ficou aqui na bandeja pro Boost, as automações e os atalhos continuarem funcionando. Clique com o botão direito pra sair.", ToolTipIcon.Info);
                }
                return;
            }
            // The tray icon is hidden and disposed only on a real close.
            try { tray.Visible = false; tray.Dispose(); } catch { }
            base.OnFormClosing(e);
        }

        // O WebView2 é o que mais pesa: com a janela escondida, descarta ele e
        // reconstrói quando a janela for reaberta.
        void DropWeb()
        {
            // webReady is cleared before disposal so later SendToUi calls queue their messages
            // until a navigation completes again.
            SelfLite.WindowHidden = true;
            if (web == null) { SelfLite.TrimSoon(); return; }
            webReady = false;
            try { Controls.Remove(web); web.Dispose(); } catch { }
            web = null;
            SelfLite.TrimSoon();
        }

        /// <summary>
        /// Closes for real, with no tray fallback.
        /// </summary>
        public void ExitApp()
        {
            reallyClose = true;
            Close();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            bool min = WindowState == FormWindowState.Minimized;
            // Acts only when the minimized state changes, not on every size change.
            if (min == lastMin) return;
            lastMin = min;
            bool hide = min || !Visible;
            SelfLite.WindowHidden = hide;
            try
            {
                // While minimized, the browser's memory target is lowered; restoring the window
                // sets it back to Normal.
                if (web != null && web.CoreWebView2 != null)
                    web.CoreWebView2.MemoryUsageTargetLevel = min ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
            }
            catch { }
        }

        // Tamanho da janela limitado à área útil da tela atual, opcionalmente centralizada.
        public void ApplySize(string v, bool center = true)
        {
            // "max" maximizes the window, "WxH" is read in 96-DPI units and scaled, and any other
            // value is ignored; for example, "1100x700" at 120 DPI on a 1366x728 area gives
            // min(1366,1375) x min(728,875) = 1366x728.
            var wa = Screen.FromControl(this).WorkingArea;
            if (v == "max") { WindowState = FormWindowState.Maximized; return; }
            string[] wh = (v ?? "").Split('x');
            int w, h;
            if (wh.Length != 2 || !int.TryParse(wh[0], out w) || !int.TryParse(wh[1], out h)) return;
            float g = this.DeviceDpi / 96f;
            // A maximized window is restored first so that the new Size takes effect.
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            Size = new Size((int)Math.Min(wa.Width, w * g), (int)Math.Min(wa.Height, h * g));
            if (center)
                Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
        }

        // --- atalhos globais ----------------------------------------------

        const uint MOD_ALT = 0x0001, MOD_CTRL = 0x0002, MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// Hotkey ids 1 to 3 are tied to this window's handle and are the ids WndProc dispatches
        /// on.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")]
        static extern bool UnregisterHotKey(IntPtr h, int id);
        /// <summary>
        /// Also checked in WndProc, so WM_HOTKEY messages that arrive after the hotkeys are turned
        /// off are ignored.
        /// </summary>
        bool hotkeysOn;

        public void ApplyHotkeys()
        {
            if (!IsHandleCreated) return;
            // Unregistering first lets this run again after a settings change without leaving old
            // registrations behind.
            for (int i = 1; i <= 3; i++) UnregisterHotKey(Handle, i);
            hotkeysOn = Settings.GetBool("hotkeys", false);
            if (!hotkeysOn) return;
            const uint mods = MOD_CTRL | MOD_ALT | MOD_NOREPEAT;
            // The non-short-circuit & tries all three registrations even if one fails; ok is false
            // if any of them failed.
            bool ok = RegisterHotKey(Handle, 1, mods, (uint)Keys.B) &
                      RegisterHotKey(Handle, 2, mods, (uint)Keys.L) &
                      RegisterHotKey(Handle, 3, mods, (uint)Keys.H);
            if (!ok) Log.Write("Atalhos: algum já está em uso por outro programa");
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0312 && hotkeysOn) // WM_HOTKEY
            {
                int id = m.WParam.ToInt32();
                // Id 3 only shows the window, and does not need Bg; ids 1 and 2 run there, off the
                // UI thread.
                if (id == 3) { ShowFromTray(); }
                else Bg.Run(delegate
                {
                    if (id == 1)
                    {
                        // Id 1 turns an active boost off; otherwise it needs Pro, and it activates
                        // with three settings that default to true, then reports the closed app
                        // count and freed RAM.
                        if (Booster.Active) { Booster.ManualOff(); Booster.Deactivate(); Toast.Show("Boost desligado", "Atalho Ctrl+Alt+B.", "info"); }
                        else if (!Lic.Pro) Toast.Show("Boost é do Hippo PRO", "Assine pra usar o atalho.", "warn");
                        else { var r = Booster.Activate(Settings.GetBool("boost.kill", true), Settings.GetBool("boost.ram", true), Settings.GetBool("boost.timer", true)); Toast.Show("Boost ligado", r.Killed + " apps fechados · " + Fmt.Size(r.RamFreed) + " de RAM", "ok"); }
                    }
                    else if (id == 2) { long f = Booster.PurgeStandby(); Toast.Show("RAM limpa", Fmt.Size(f) + " liberados (Ctrl+Alt+L).", "ok"); }
                    // Runs after ids 1 and 2, including when the boost was refused for lack of
                    // Pro.
                    Ui.InvalidateAll();
                });
            }
            // Every message, hotkeys included, still goes to the base handler.
            base.WndProc(ref m);
        }
    }
}
