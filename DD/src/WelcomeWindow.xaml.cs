/*
 * Hosts the welcome panel and closes when the panel raises its close action. On close it reads the
 * UserAgreements registry value (default 0): nonzero raises OnCloseEvent, zero runs the panel's
 * disagree handler with null event args.
 */
using System;
using System.Windows;
using DD.classes;

namespace DD
{
    /// <summary>
    /// Логика взаимодействия для WelcomeWindow.xaml
    /// </summary>
    public partial class WelcomeWindow : Window
    {
        public event EventHandler OnCloseEvent;
        public WelcomeWindow()
        {
            InitializeComponent();
            panWelcome.OnCloseActionHandler += OnCloseActionHandler;

        }

        private void OnCloseActionHandler(object sender, EventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            bool isAgree = RegistryHelper.GetIntValue("UserAgreements", 0) != 0;
            if (!isAgree)
            {
                panWelcome.BtnDisagree_Click(sender, null);
            }
            else
            {
                OnCloseEvent?.Invoke(this, EventArgs.Empty);
            }

        }
    }
}
