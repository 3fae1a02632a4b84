using System.ComponentModel;

namespace DD.ViewModels
{
    public partial class BackupStartViewModel
    {
        /// <summary>
        /// The button of the disk info panel (the toolbar's main button is hidden on this screen):
        /// it opens the backup parameters for the selected disk, as MainAction does.
        /// </summary>
        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            base.SecondaryAction(sender, args);
            MainAction(sender, args ?? new HandledEventArgs());
        }
    }
}
