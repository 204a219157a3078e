namespace SyvoTix {
    class PatchEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
        public bool LauncherFile;
        public string LocalPath;
    }

    class PatchProgress
    {
        public int FilesDone;
        public int FilesTotal;
        public long BytesDone;
        public long BytesTotal;
        /// <summary>
        /// Starts as an empty string, unlike the null string fields of PatchEntry.
        /// </summary>
        public string Current = "";
    }
}
