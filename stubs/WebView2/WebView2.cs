// STAND-IN for the WebView2 runtime (a browser engine, Windows-only), built off Windows instead of
// the Microsoft.Web.WebView2 package. It runs no script: Navigate raises NavigationStarting,
// honours Cancel, and shows the text of the file mapped to the virtual host, after the kept
// init scripts.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _view = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            Controls.Add(_view);
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(text => _view.Text = text);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; } = "";
    }

    public class CoreWebView2
    {
        private readonly Action<string> _show;
        private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _scripts = new();

        internal CoreWebView2(Action<string> show) => _show = show;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _hosts[hostName] = folderPath;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            return Task.FromResult("script" + _scripts.Count);
        }

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            var u = new Uri(uri);
            var page = _hosts.TryGetValue(u.Host, out var folder)
                ? File.ReadAllText(Path.Combine(folder, u.AbsolutePath.TrimStart('/')))
                : "(no folder is mapped to " + u.Host + ")";
            _show(string.Join(Environment.NewLine, _scripts.Select(s => "[init script] " + s))
                  + Environment.NewLine + Environment.NewLine + page);
        }
    }
}
