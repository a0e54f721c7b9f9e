/*
 * The entry point keeps the app to a single instance through a named mutex. A later launch
 * broadcasts WM_SHOWME so the running window comes forward, then exits. The first instance sets up
 * file tracing, logs the install path and environment, initializes CEF, and runs FrmMain until it
 * closes. After that it shuts CEF down and releases the mutex.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using MelmeVel.Authentication;
using MelmeVel.Browser;
using MelmeVel.Games;
using MelmeVel.Processes;
using MelmeVel.Util;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using Process = System.Diagnostics.Process;

namespace MelmeVel {
    static class Program {
        /// <summary>
        /// The thread that runs the type initializer takes ownership only if this process creates
        /// the mutex. If another process already holds it, the WaitOne below returns false.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(true, "MelmeVelMutex");

        [STAThread]
        private static void Main() {
            // The handler is registered before anything else, so later failures in setup are also
            // logged.
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;

            if (!mutex.WaitOne(TimeSpan.Zero, true)) {
                // HWND_BROADCAST delivers the message to every top-level window, and
                // FrmMain.WndProc reacts to it.
                PipeActions.PostMessage((IntPtr)PipeActions.HWND_BROADCAST, PipeActions.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            try {
                Trace.Listeners.Add(new SimpleTraceFileListener("cz_oficial.log", false));
                Trace.AutoFlush = true;
            } catch {
                // couldn't set up file logging, that should be OK
            }

            try {
                string registryKeyPath = "SOFTWARE\\WOW6432Node\\The Outsiders\\MelmeVel";
                // A missing key makes OpenSubKey return null. The resulting exception is caught
                // and only logged, so startup goes on.
                string installPath = Registry.LocalMachine.OpenSubKey(registryKeyPath).GetValue("Install_Path").ToString();
                
                Trace.TraceInformation("Installation Path: {0}", installPath);
            } catch (Exception e) {
                // key does not exist in registry OR registry not found
                Trace.TraceInformation("Game installation couldn't be found from registry: " + e);
            }
            
            try {
                Trace.TraceInformation("OS Version: {0}", Environment.OSVersion.VersionString);
                Trace.TraceInformation("Architecture: {0}", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
                Trace.TraceInformation("Path: {0}", Directory.GetCurrentDirectory());
                Trace.TraceInformation("Assembly: {0}", Assembly.GetCallingAssembly().Location);
                Trace.TraceInformation("Administrator: {0}", IsAdmin() ? "YES" : "NO");
            } catch (Exception e) {
                Trace.TraceInformation("Additional debug information couldn't be gathered (not critical) - " + e);
            }
            
            Trace.TraceInformation("Starting up cef browser subprocess...");

            var settings = new CefSettings {
                CachePath = "GameResources\\Cache",
                CefCommandLineArgs = {
                    { "disable-smooth-scrolling", "disable-smooth-scrolling" },
                    { "disable-gpu", "disable-gpu" }
                },
                LogSeverity = LogSeverity.Disable,
                Locale = LocaleConverter.ConvertLocale2Char(CultureInfo.InstalledUICulture.Name)
            };
            
            // This must run before FrmMain's constructor creates its ChromiumWebBrowser.
            Cef.Initialize(settings);

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // Blocks until the main form closes. Only after that is CEF shut down and the mutex
            // released.
            System.Windows.Forms.Application.Run(new FrmMain());

            Cef.Shutdown();

            mutex.ReleaseMutex();
        }

        private static bool IsAdmin() {
            using (var identity = WindowsIdentity.GetCurrent()) {
                var principal = new WindowsPrincipal(identity);
                
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args) {
            try { 
                // The empty catch keeps a logging failure from throwing inside the
                // unhandled-exception handler.
                Trace.TraceError("Unhandled error" + args.ExceptionObject);
            } catch {
            }
        }
    }
}
