// Plain stand-in for CefSharp's WinForms control (Windows-only native Chromium, not available
// here): an empty control that reports the page loaded once it is up and traces each script.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        /// <summary>Names the file of page calls made once the page has loaded.</summary>
        public const string PAGE_CALLS_VARIABLE = "CEF_STUB_PAGE_CALLS";

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public IContextMenuHandler MenuHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public void ExecuteScriptAsync(string script)
        {
            Trace.TraceInformation("CefSharp stand-in: script {0}", script);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Trace.TraceInformation("CefSharp stand-in: loaded {0}", Address);
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));

            string calls = Environment.GetEnvironmentVariable(PAGE_CALLS_VARIABLE);
            if (File.Exists(calls ?? ""))
            {
                string[] lines = File.ReadAllLines(calls);
                Task.Run(() => Array.ForEach(lines, line => { if (line.Length > 0) JavascriptObjectRepository.Call(line); }));
            }
        }
    }
}
