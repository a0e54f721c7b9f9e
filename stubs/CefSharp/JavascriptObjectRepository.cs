// Plain stand-in for CefSharp (Windows-only native Chromium, not available here). No page runs, so
// the page's calls come from a file: one a line, tab-separated, the method then its arguments.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CefSharp
{
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            // Only stores the object; isAsync and options are ignored, whereas CefSharp exposes
            // the object to the page's JavaScript, bound asynchronously when isAsync is true.
            objects[name] = objectToBind;
            Trace.TraceInformation("CefSharp stand-in: registered '{0}' ({1})", name, objectToBind.GetType().FullName);
        }

        public bool IsBound(string name)
        {
            return objects.ContainsKey(name);
        }

        internal void Call(string line)
        {
            try
            {
                string[] fields = line.Split('\t');
                object target = objects.Values.First();
                MethodInfo method = target.GetType().GetMethods().First(m => m.Name == fields[0] && m.GetParameters().Length == fields.Length - 1);
                object[] args = method.GetParameters().Select((p, i) => Convert.ChangeType(fields[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                object result = method.Invoke(target, args);

                if (result is Task task)
                {
                    task.Wait();
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }

                Trace.TraceInformation("CefSharp stand-in: {0} -> {1}", line, JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                Trace.TraceError("CefSharp stand-in: {0} failed: {1}", line, e.GetBaseException());
            }
        }
    }
}
