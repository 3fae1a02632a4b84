using System.ComponentModel;

namespace NortaRo
{
    /// <summary>
    /// One exclusion pattern of a protected volume as the host shows it: its place in
    /// VaultConfig.patterns, its text, and the parts it is matched against (file names, folder
    /// names, whole paths).
    /// </summary>
    public class VaultPattern : INotifyPropertyChanged
    {
        private string _title;
        private bool _files;
        private bool _subfolders;
        private bool _path;

        public int index;

        public event PropertyChangedEventHandler PropertyChanged;

        private void changed(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Title
        {
            get { return _title; }
            set { if (_title != value) { _title = value; changed(nameof(Title)); } }
        }

        public bool Files
        {
            get { return _files; }
            set { if (_files != value) { _files = value; changed(nameof(Files)); } }
        }

        public bool Subfolders
        {
            get { return _subfolders; }
            set { if (_subfolders != value) { _subfolders = value; changed(nameof(Subfolders)); } }
        }

        public bool Path
        {
            get { return _path; }
            set { if (_path != value) { _path = value; changed(nameof(Path)); } }
        }
    }
}
