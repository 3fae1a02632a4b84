using System.ComponentModel;
using DD.Commands;

namespace DD.ViewModels
{
    public partial class StorageStartViewModel
    {
        /// <summary>
        /// The scan button of the disk info panel: the scan starts as from the window's main
        /// command, so MainAction offers the camera recovery scan for a disk that allows it.
        /// </summary>
        public override void StartAction(object sender, HandledEventArgs args)
        {
            base.StartAction(sender, args);
            Global.Instance.MainCommand?.Execute(MainCommands.cmdMain);
        }
    }
}
