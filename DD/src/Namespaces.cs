// Namespaces that files of the program import (using) without taking anything from them yet.
namespace DD.Menus { }
namespace DD.Interfaces { }
namespace DD.Models { }
namespace DD.Views.GPR { }
namespace DD.StartViews { }
namespace DD.PreferenceController { }
namespace DD.Language { }
namespace DD.Classes { }
namespace DD.BaseControls.CustomElements { }
namespace DD.Converters { }
namespace DD.Helpers { }
namespace DD.winrt { }
namespace DD.classes.managers { }

namespace DD.DataBase
{
    /// <summary>The program's database tables (imported with using static; no member is used).</summary>
    public static class Tables
    {
    }
}
