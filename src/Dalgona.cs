/*
 * Hosts a local HTML interface in a WebView2 control and relays JSON messages between that page
 * and a node.exe helper, one JSON object per line over its standard input and output. Page
 * messages go to the helper's stdin, except the browser action, which opens a fixed page in the
 * default browser. Each stdout line goes back to the page and can clear the working flag that
 * repair or play set; that flag blocks closing while the helper runs. In self-test the window is
 * hidden, and the page is checked once the helper reports online.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal class Dalgona : Form
{
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Only this exact URL may be navigated to or send messages. Its host is mapped to the ui
    /// folder once WebView2 is ready, so the page is served from disk.
    /// </summary>
    string page = "https://dalgona.invalid/index.html";
    Microsoft.Web.WebView2.WinForms.WebView2 view = new Microsoft.Web.WebView2.WinForms.WebView2();
    Process service;
    /// <summary>
    /// working is true from a repair or play request until the helper reports done, error or
    /// started.
    /// </summary>
    bool test, working;
    JavaScriptSerializer json = new JavaScriptSerializer();
    private Dalgona(bool selftest)
    {
        test = selftest;
        Text = "달고나 런처";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(1200, 760);
        MinimumSize = new System.Drawing.Size(940, 710);
        // Exit code 4 stays if the self-test never reaches its check, for example when startup
        // fails or the helper never reports online.
        if (test) { Opacity = 0; ShowInTaskbar = false; Environment.ExitCode = 4; }
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (working && !test && !service.HasExited) { MessageBox.Show("파일 검사가 끝나면 닫아주세요."); e.Cancel = true; }
            else if (service != null && !service.HasExited) { service.StandardInput.Close(); }
        };
        Shown += async delegate {
            try
            {
                // WebView2 profile data goes under local application data in a
                // DalgonaLauncher\WebView folder.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalgonaLauncher", "WebView"));
                await view.EnsureCoreWebView2Async(env);
                var web = view.CoreWebView2;
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.AreDefaultContextMenusEnabled = false;
                web.Settings.IsStatusBarEnabled = false;
                web.SetVirtualHostNameToFolderMapping("dalgona.invalid", Path.Combine(folder, "ui"), CoreWebView2HostResourceAccessKind.DenyCors);
                // Any navigation other than page is cancelled, and new windows are marked handled
                // without one being supplied, so the view only shows the local page.
                web.NavigationStarting += delegate(object a, CoreWebView2NavigationStartingEventArgs b) { if (b.Uri != page) b.Cancel = true; };
                web.NewWindowRequested += delegate(object a, CoreWebView2NewWindowRequestedEventArgs b) { b.Handled = true; };
                var info = new ProcessStartInfo(Path.Combine(folder, "node.exe"), "main.cjs");
                info.WorkingDirectory = folder; info.UseShellExecute = false; info.CreateNoWindow = true;
                info.RedirectStandardOutput = true; info.RedirectStandardInput = true;
                info.StandardOutputEncoding = System.Text.Encoding.UTF8;
                // Removing NODE_OPTIONS and NODE_PATH keeps the user's environment from changing
                // how node loads main.cjs.
                info.EnvironmentVariables.Remove("NODE_OPTIONS"); info.EnvironmentVariables.Remove("NODE_PATH");
                service = new Process(); service.StartInfo = info;
                service.OutputDataReceived += delegate(object a, DataReceivedEventArgs b) {
                    // Output events arrive on a worker thread, so lines are dropped once the form
                    // is disposed and otherwise marshalled to the UI thread before touching
                    // working or the WebView.
                    if (b.Data == null || IsDisposed) return;
                    try { BeginInvoke(new Action(async delegate {
                        // Each stdout line must be one JSON object with a string type; the raw
                        // line is forwarded to the page unchanged.
                        var message = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(b.Data);
                        string type = (string)message["type"];
                        if (type == "done" || type == "error" || type == "started") working = false;
                        web.PostWebMessageAsJson(b.Data);
                        if (test && type == "online") {
                            await System.Threading.Tasks.Task.Delay(300);
                            // The script returns a JSON array of title, row count, logo width,
                            // online text and the type of begin. The check passes only if the
                            // result contains function and 1672; otherwise the exit code is 5.
                            var check = await web.ExecuteScriptAsync("JSON.stringify([document.title,document.querySelectorAll('.row').length,document.querySelector('.mark img').naturalWidth,onlineText.textContent,typeof begin])");
                            File.WriteAllText(Path.Combine(folder, "..", "local", "smoke.json"), check);
                            Environment.ExitCode = check.Contains("function") && check.Contains("1672") ? 0 : 5;
                            Close();
                        }
                    })); } catch (InvalidOperationException) { }
                };
                service.Start(); service.BeginOutputReadLine();
                web.WebMessageReceived += delegate(object a, CoreWebView2WebMessageReceivedEventArgs b) {
                    // Messages from any source other than page are ignored.
                    if (b.Source != page) return;
                    var message = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(b.WebMessageAsJson);
                    string action = (string)message["action"];
                    if (action == "browser")
                        Process.Start(new ProcessStartInfo("https://www.microsoft.com/link") { UseShellExecute = true });
                    else if (service.HasExited)
                        MessageBox.Show("런처를 다시 열어주세요.");
                    else
                    {
                        if (action == "repair" || action == "play") working = true;
                        // The JSON is written as one line and flushed at once, so the helper gets
                        // it without waiting on buffering.
                        service.StandardInput.WriteLine(b.WebMessageAsJson);
                        service.StandardInput.Flush();
                    }
                };
                web.Navigate(page);
            }
            catch (Exception ex)
            {
                // In self-test, startup failures go to smoke-error.txt in the sibling local
                // folder, and the exit code stays 4.
                if (test) File.WriteAllText(Path.Combine(folder, "..", "local", "smoke-error.txt"), ex.Message);
                else MessageBox.Show(ex.Message, "달고나 런처");
                Close();
            }
        };
    }
    [STAThread]
    static int Main(string[] args)
    {
        bool created;
        // Holding this session-local named mutex for the app's lifetime allows one instance per
        // session. A second launch shows a message and returns 2.
        using (var guard = new System.Threading.Mutex(true, @"Local\DalgonaLauncher_02", out created))
        {
            if (!created) { MessageBox.Show("달고나 런처가 이미 실행 중입니다."); return 2; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Self-test runs only when the single argument is exactly --selftest.
            Application.Run(new Dalgona(args.Length == 1 && args[0] == "--selftest"));
            return Environment.ExitCode;
        }
    }
}
