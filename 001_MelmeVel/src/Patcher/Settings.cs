/*
 * Patcher settings are serialized as XML, with defaults held in the field initializers. Load
 * deserializes a file into a second instance and copies each public instance property onto this
 * one, so a shared object such as Default is updated in place. A missing file leaves every value
 * as it was.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Patcher {
    public class Settings {
        private string patchesUrl;
        public string PatchesUrl {
            get { return patchesUrl; }
            set { patchesUrl = value; }
        }

        private string patchesListFile = "patches_list.xml";
        public string PatchesListFile {
            get { return patchesListFile; }
            set { patchesListFile = value; }
        }

        private string patchesVersionFile = "patches_version.xml";
        public string PatchesVersionFile {
            get { return patchesVersionFile; }
            set { patchesVersionFile = value; }
        }

        private string startCmd = "cmd /c ..\\start.cmd";
        public string StartCmd {
            get { return startCmd; }
            set { startCmd = value; }
        }

        private string startArgs = "";
        public string StartArgs {
            get { return startArgs; }
            set { startArgs = value; }
        }

        /// <summary>
        /// Each instance builds a serializer for its runtime type. Deserializing creates another
        /// Settings, which runs this constructor as well.
        /// </summary>
        private readonly XmlSerializer serializer;

        public Settings() {
            serializer = new XmlSerializer(GetType());
        }
        
        public void Load(string filePath) {
            if (!File.Exists(filePath)) {
                return;
            }
            
            Settings newSettings;
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                newSettings = (Settings)serializer.Deserialize(file);
            }
            
            // Every property is copied, not just the ones present in the file. A property missing
            // from the XML therefore takes the new instance's field default. For example, a file
            // holding only PatchesUrl resets PatchesListFile to "patches_list.xml" even if it was
            // changed earlier.
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.Public)) {
                object newValue = property.GetValue(newSettings);
                property.SetValue(this, newValue);
            }
        }

        /// <summary>
        /// This is a single shared instance holding the field defaults until Load is called on it.
        /// </summary>
        public static readonly Settings Default = new Settings();
    }
}
