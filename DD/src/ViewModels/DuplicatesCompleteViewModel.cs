/*
 * Empty view model for a duplicates completion screen; it derives from BaseViewModel, not
 * BaseCompleteViewModel, and adds no state or behavior.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DD.Commands;
using DD.Interfaces;
using DD.classes;
using AT.MIN;
using DD.Menus;
using NortaRo;
using DD.Resources.Strings;
using NortaRo.DD2Viewer;

namespace DD.ViewModels
{
    public class DuplicatesCompleteViewModel : BaseViewModel
    {
        #region Init methods

        public DuplicatesCompleteViewModel()
        {
        }
        #endregion
    }
}
