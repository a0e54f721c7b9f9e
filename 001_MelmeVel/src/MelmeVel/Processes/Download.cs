using MelmeVel.Util;

namespace MelmeVel.Processes {
    // Placeholder with only what FrmMain names; the downloads issue replaces it.
    public class Download : AppProcess {
        public Download(string name, string description) : base(name, description) {
        }

        public string Ident { get; set; }

        public CurlProcess CurlProcess { get; set; }

        public override float 쏻() {
            return Max == 0 ? 0f : 100f * Current / Max;
        }
    }
}
