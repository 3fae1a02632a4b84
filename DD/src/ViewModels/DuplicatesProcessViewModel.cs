/*
 * Declares an empty view model for a duplicates process whose constructor takes no arguments and
 * does nothing.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using DD.Resources.Strings;
using DD.Commands;

namespace DD.ViewModels
{
    public class DuplicatesProcessViewModel : BaseViewModel
    {
        public DuplicatesProcessViewModel() { }
    }
}
