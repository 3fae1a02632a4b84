using System.ComponentModel;
using DD.Commands;

namespace DD.ViewModels
{
    public partial class GPRStartViewModel
    {
        /// <summary>The scan button of the disk info panel runs the camera recovery scan (MainAction).</summary>
        public override void StartAction(object sender, HandledEventArgs args)
        {
            base.StartAction(sender, args);
            Global.Instance.MainCommand?.Execute(MainCommands.cmdMain);
        }
    }
}
