/*
 * Sends trace output to a file through one stream that stays open for the listener's lifetime.
 */
using System.Diagnostics;
using System.IO;

namespace MelmeVel.Util {
    public class SimpleTraceFileListener : TraceListener {
        private readonly StreamWriter writer;

        public SimpleTraceFileListener(string fileName, bool append) {
            // AutoFlush writes each message out at once, so the log holds every message even if
            // the listener is never disposed.
            writer = new StreamWriter(fileName, append) { AutoFlush = true };
        }

        public override void Write(string message) {
            writer.Write(message);
        }

        public override void WriteLine(string message) {
            writer.WriteLine(message);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                writer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
