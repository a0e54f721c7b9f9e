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
        /// The downloaded archive's temporary path, set once it is fetched.
        /// </summary>
        public string FilePath { get; set; }
    }
}
