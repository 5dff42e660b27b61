namespace MusicShareClient {
    /// <summary>
    /// Pairs a display name with the Windows path of a music folder.
    /// </summary>
    public class LocalPath {
        /// <summary>
        /// The user's friendly name given to this music location (eg. my music, or itunes)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The windows local path to the music folder
        /// </summary>
        public string Path { get; set; }

        public LocalPath(string name, string path) {
            Name = name;
            Path = path;
        }
    }
}
