// Stand-in for Microsoft.Web.WebView2, whose Edge runtime these machines lack: it drives Debian's
// chromium over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Only DenyCors exists in this stub; WebView2 also defines Deny and Allow.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder;
        /// <summary>
        /// The browser folder argument is ignored here, whereas WebView2 looks for its runtime in
        /// that folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    /// <summary>
    /// These are plain fields that nothing reads, so setting them has no effect on the browser,
    /// unlike the WebView2 settings.
    /// </summary>
    public class CoreWebView2Settings { public bool AreDevToolsEnabled, AreDefaultContextMenusEnabled, IsStatusBarEnabled; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled; }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source, WebMessageAsJson; }

    public class CoreWebView2
    {
        const string Bridge = "(function(){var t=new EventTarget();window.chrome=window.chrome||{};chrome.webview={postMessage:function(m){dalgonaPost(location.href+' '+JSON.stringify(m))},addEventListener:t.addEventListener.bind(t),dispatch:function(d){t.dispatchEvent(new MessageEvent('message',{data:d}))}}})()";
        ClientWebSocket socket = new ClientWebSocket();
        SemaphoreSlim sending = new SemaphoreSlim(1);
        Dictionary<int, TaskCompletionSource<Json>> waiting = new Dictionary<int, TaskCompletionSource<Json>>();
        JavaScriptSerializer json = new JavaScriptSerializer();
        int next;
        string target, host, hostFolder;
        public CoreWebView2Settings Settings = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal async Task Connect(int port)
        {
            var page = json.Deserialize<List<Json>>(await new WebClient().DownloadStringTaskAsync("http://127.0.0.1:" + port + "/json/list")).Find(t => (string)t["type"] == "page");
            target = (string)page["id"];
            await socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
            Receive();
            await Send("Page.enable");
            await Send("Runtime.enable");
            await Send("Runtime.addBinding", new { name = "dalgonaPost" });
            await Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
            await Send("Target.setDiscoverTargets", new { discover = true });
            await Send("Fetch.enable");
        }

        async Task<Json> Send(string method, object parameters = null)
        {
            var reply = new TaskCompletionSource<Json>();
            waiting[++next] = reply;
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(new { id = next, method = method, @params = parameters ?? new object() }));
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await reply.Task;
        }

        async void Receive()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult part;
                try { part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); }
                catch (WebSocketException) { return; }
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var m = json.Deserialize<Json>(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
                if (!m.ContainsKey("id")) { OnEvent((string)m["method"], (Json)m["params"]); continue; }
                var reply = waiting[(int)m["id"]];
                waiting.Remove((int)m["id"]);
                reply.SetResult(m);
            }
        }

        void OnEvent(string method, Json p)
        {
            if (method == "Fetch.requestPaused")
            {
                var url = new Uri((string)((Json)p["request"])["url"]);
                var id = p["requestId"];
                var e = new CoreWebView2NavigationStartingEventArgs { Uri = url.OriginalString };
                if ((string)p["resourceType"] == "Document" && (string)p["frameId"] == target) NavigationStarting?.Invoke(this, e);
                var file = Path.Combine(hostFolder ?? "", Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
                if (e.Cancel) _ = Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
                else if (url.Host != host) _ = Send("Fetch.continueRequest", new { requestId = id });
                else _ = Send("Fetch.fulfillRequest", new { requestId = id, responseCode = File.Exists(file) ? 200 : 404,
                    responseHeaders = new[] { new { name = "Content-Type", value = System.Web.MimeMapping.GetMimeMapping(file) } },
                    body = Convert.ToBase64String(File.Exists(file) ? File.ReadAllBytes(file) : new byte[0]) });
            }
            else if (method == "Runtime.bindingCalled")
            {
                var payload = ((string)p["payload"]).Split(new[] { ' ' }, 2);
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = payload[0], WebMessageAsJson = payload[1] });
            }
            else if (method == "Target.targetCreated" && ((Json)p["targetInfo"]).TryGetValue("openerId", out var opener) && (string)opener == target)
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs();
                NewWindowRequested?.Invoke(this, e);
                // The new window is first opened by chromium and only then closed; in WebView2,
                // setting Handled to true keeps the window from opening at all.
                if (e.Handled) _ = Send("Target.closeTarget", new { targetId = ((Json)p["targetInfo"])["targetId"] });
            }
        }

        /// <summary>
        /// Only one mapping is kept, so each call replaces the previous one, and accessKind is
        /// ignored; WebView2 keeps a separate mapping for each host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { host = hostName; hostFolder = folderPath; }
        public void Navigate(string uri) => _ = Send("Page.navigate", new { url = uri });
        public void PostWebMessageAsJson(string webMessageAsJson) => _ = Send("Runtime.evaluate", new { expression = "chrome.webview.dispatch(" + webMessageAsJson + ")" });

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = (Json)((Json)(await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true }))["result"])["result"];
            return json.Serialize(result.ContainsKey("value") ? result["value"] : null);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        Process browser;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // A null environment throws here, whereas WebView2 falls back to a default
            // environment.
            var data = environment.UserDataFolder;
            var portFile = Path.Combine(data, "DevToolsActivePort");
            Directory.CreateDirectory(data);
            File.Delete(portFile);
            // Chromium opens in its own window sized from the control's Width and Height, rather
            // than inside the control as WebView2 does.
            browser = Process.Start(new ProcessStartInfo("chromium", "--app=about:blank --remote-debugging-port=0 --no-sandbox --no-first-run --disable-background-networking --disable-component-update --disable-sync --window-size=" + Width + "," + Height + " \"--user-data-dir=" + data + "\"") { UseShellExecute = false });
            while (!File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2)
            {
                if (browser.HasExited) throw new Exception("chromium exited with " + browser.ExitCode);
                await Task.Delay(100);
            }
            CoreWebView2 = new CoreWebView2();
            await CoreWebView2.Connect(int.Parse(File.ReadAllLines(portFile)[0]));
        }

        protected override void Dispose(bool disposing)
        {
            if (browser != null && !browser.HasExited) browser.Kill();
            base.Dispose(disposing);
        }
    }
}
