using System.Windows;

namespace DD
{
    public partial class App : Application
    {
    }
}
