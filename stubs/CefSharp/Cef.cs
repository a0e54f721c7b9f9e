// Plain stand-in for CefSharp. The real library hosts Chromium, a Windows-only native renderer that
// no registry serves for this machine; this one renders nothing and only keeps the calls the
// launcher makes.
using System.Collections.Generic;

namespace CefSharp
{
    public enum LogSeverity
    {
        Default, Verbose, Info, Warning, Error, Fatal, Disable = 99
    }

    public class CefSettings
    {
        public string CachePath { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public LogSeverity LogSeverity { get; set; }

        public string Locale { get; set; }
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }

    public interface IContextMenuHandler
    {
    }

    public class BindingOptions
    {
    }

    public class LoadingStateChangedEventArgs : System.EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }
}
