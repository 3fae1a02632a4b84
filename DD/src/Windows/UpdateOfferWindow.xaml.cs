/*
 * Shows an upgrade offer: the activation button is labelled with the running file's major version,
 * links in the HTML text open through Utils.OpenUrl, and the "don't remind" checkbox is saved to
 * the registry through SkipOldUpgrade. Having a key either brings an open activation window to the
 * front or opens a new one.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using AT.MIN;
using DD.classes;
using static NortaRo.Localizer;

namespace DD.Windows;

/// <summary>
/// Логика взаимодействия для UpdateOfferWindow.xaml
/// </summary>
public partial class UpdateOfferWindow : Window
{
    public UpdateOfferWindow(bool showDontRemind = true)
    {
        InitializeComponent();

        // The checkbox starts from the stored setting even when it is hidden.
        chkDontRemind.IsChecked = SkipOldUpgrade;
        
        var ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        string strActivateWith = Tools.sprintf( LocalizeString("msg3804"), ver.FileMajorPart );
        btnHaveKey.Content = strActivateWith;

        chkDontRemind.Visibility = showDontRemind ? Visibility.Visible : Visibility.Collapsed;
        
        HtmlTBlock.AddHandler(Hyperlink.ClickEvent, new RoutedEventHandler(Hyperlink_Click));
    }
    
    private void Hyperlink_Click(object sender, RoutedEventArgs e)
    {
        // The handler is attached to the whole text block, so the first href in Html is opened
        // whichever link was clicked.
        if (e.OriginalSource is Hyperlink && sender is HtmlTextBlock.HtmlTextBlock tBlock)
        {
            const string htmlTagPattern = "<a[^>]+href=\"(.*?)\"[^>]*>";
            var match = Regex.Match(tBlock.Html, htmlTagPattern);

            if (match.Success)
                Utils.OpenUrl(match.Groups[1].Value);
            
            e.Handled = true;
        }
    }
    
    public static bool SkipOldUpgrade
    {
        // Stored as 1 or 0; any value other than 1 reads as false.
        get => RegistryHelper.GetIntValue("SkipOldUpgrade", 0) == 1;

        set => RegistryHelper.SaveIntValue(value ? 1 : 0, "SkipOldUpgrade");
    }

    private void btnHaveKey_Click(object sender, RoutedEventArgs e)
    {
        // Reuses an activation window the main window already owns instead of opening a second
        // one.
        foreach (var w in Global.Instance.MainWindow.OwnedWindows)
            if (w is ActivationWnd)
            {
                Close();
                (w as ActivationWnd).Activate();
                return;
            }
        
        var a = new ActivationWnd {Owner = Global.Instance.MainWindow};
        a.ShowEnterKeyView();
        // Closes first because ShowDialog blocks until the activation window is closed.
        Close();
        a.ShowDialog();
    }

    private void btnMore_Click(object sender, RoutedEventArgs e)
    {
        Utils.OpenUrl(DD.Resources.Strings.Default_aspx.msg2213);
    }

    private void btnUpgrade_Click(object sender, RoutedEventArgs e)
    {
        var upgradeUrl = "https://www.vendor-site.example/pro50off/";
        Utils.OpenUrl(upgradeUrl);
    }

    private void chkDontRemind_Click(object sender, RoutedEventArgs e) 
    {
        SkipOldUpgrade = chkDontRemind.IsChecked.Value;
    }
}
