namespace DD.classes
{
    /// <summary>
    /// A folder the user added as a clean-up source, next to the drives.
    /// </summary>
    public class CustomFolder
    {
        public CustomFolder(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; set; }

        public string Name => System.IO.Path.GetFileName(FullPath.TrimEnd('\\', '/')) is string n && n.Length > 0 ? n : FullPath;
    }
}
