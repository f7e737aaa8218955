namespace Lorvafen.Launcher.Core
{
    /// <summary>
    /// How objects are named on the server.
    /// </summary>
    public static class ObjectLayout
    {
        /// <summary>Extension of compressed objects.</summary>
        public const string GzipSuffix = ".gz";

        public static string RelativePath(string sha256, bool gzip = false)
        {
            // The first two hash characters name a subfolder, for example "ab12…" maps to
            // "objects/ab/ab12…", and the hash needs at least two characters.
            return "objects/" + sha256.Substring(0, 2) + "/" + sha256 + (gzip ? GzipSuffix : "");
        }
    }
}
