using System.IO;

namespace NortaRo
{
    /// <summary>
    /// Small path helpers of the library (internal, so the app's own Utils is not shadowed).
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// The extension of a file name with its dot, e.g. ".jpg"; empty when there is none.
        /// </summary>
        internal static string GetFileExt(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return Path.GetExtension(name);
        }
    }
}
