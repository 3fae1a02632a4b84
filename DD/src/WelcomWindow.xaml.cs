/*
 * Hosts the welcome panel and closes the window when the panel asks to.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DD
{
    public partial class WelcomWindow : Window
    {
        public WelcomWindow()
        {
            InitializeComponent();
            panWelcome.OnCloseActionHandler += OnCloseActionHandler;
        }

        private void OnCloseActionHandler(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (classes.RegistryHelper.GetIntValue("UserAgreements", 0) == 0)
            {
                //Agreement not accepted: treat closing as declining
                panWelcome.BtnDisagree_Click(sender, null);
                return;
            }
            else
            {
                // Subscribers are told of the close only once the agreement is accepted; a missing
                // UserAgreements registry value counts as 0, meaning not accepted.
                if (OnCloseEvent != null)
                {
                    OnCloseEvent(sender, EventArgs.Empty);
                }
            }
        }

        public event EventHandler OnCloseEvent;
    }
}
