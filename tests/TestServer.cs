using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The programs keep their state in statics and the current folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// A static web server on 127.0.0.1 (python3 -m http.server) serving one folder, as the
    /// README's runs use; disposed at the end of a test.
    /// </summary>
    sealed class TestServer : IDisposable {
        /// <summary>The account service stand-in, served with an accounts and a servers file.</summary>
        public static readonly string AccountService = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/account_service.py"));

        private readonly Process process;

        public TestServer(string folder, string script = null, params string[] args) {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string arguments = script == null
                ? $"-m http.server --bind 127.0.0.1 --directory \"{folder}\" {Port}"
                : $"\"{script}\" {Port} {string.Join(" ", args)}";
            process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++) {
                try {
                    using (new TcpClient("127.0.0.1", Port)) {
                        return;
                    }
                } catch (SocketException) {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        public void Dispose() {
            if (!process.HasExited) {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
