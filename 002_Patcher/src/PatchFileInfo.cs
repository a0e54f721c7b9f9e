namespace Patcher
{
    public class PatchFileInfo
    {
        public PatchFileInfo(int version, string fileName)
        {
            Version = version;
            FileName = fileName;
        }

        public int Version { get; }

        public string FileName { get; }

        /// <summary>
        /// The archive's temporary path, set as its download begins.
        /// </summary>
        public string FilePath { get; set; }
    }
}
