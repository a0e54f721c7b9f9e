/*
 * Base for long-running jobs that a caller lists. It holds a name, a description, progress
 * counters and status flags that subclasses and workers set, leaves the percentage to each
 * subclass, and renders them all as a JSON fragment.
 */
using Newtonsoft.Json;

namespace MelmeVel.Processes {
    public abstract class AppProcess {
        protected AppProcess(string name, string description) {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public long Max { get; set; }

        public long Current { get; set; }

        public string StatusText { get; set; }

        public bool IsComplete { get; set; }

        public bool Cancelled { get; set; }

        /// <summary>
        /// Percent done.
        /// </summary>
        public abstract float GetPercent();

        /// <summary>
        /// One JSON record without its outer braces; the caller wraps it.
        /// </summary>
        public string ToJson() {
            string json = JsonConvert.SerializeObject(new {
                name = Name,
                description = Description,
                percent = GetPercent(),
                status = StatusText,
                complete = IsComplete,
                cancelled = Cancelled
            });

            // Drops the first and last characters, the braces, so {"name":"a",...} becomes
            // "name":"a",...; the anonymous object always has six fields, so the result is never
            // empty.
            return json.Substring(1, json.Length - 2);
        }
    }
}
