/*
 * Collects processes for listing. Nothing removes one, so finished and cancelled processes stay
 * and are returned too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeVel.Processes;

namespace MelmeVel.Util {
    /// <summary>
    /// Keeps every registered process; all of them count as active.
    /// </summary>
    public class ProcessBridge {
        private readonly List<AppProcess> processes = new List<AppProcess>();

        public void Register(AppProcess process) {
            lock (processes) {
                processes.Add(process);
            }
        }

        public List<AppProcess> GetActiveProcesses() {
            return GetActiveProcesses(p => true);
        }

        public List<AppProcess> GetActiveProcesses(Func<AppProcess, bool> predicate) {
            lock (processes) {
                // ToList inside the lock hands back a copy, so a Register on another thread can't
                // change a list the caller is enumerating.
                return processes.Where(predicate).ToList();
            }
        }
    }
}
