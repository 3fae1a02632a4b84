/*
 * Switches the WPF application between a light and a dark theme by replacing the first merged
 * resource dictionary with a theme XAML file. ApplyTheme picks the theme from a stored "Theme"
 * setting, or from the Windows app-mode registry value when no choice is stored, and passes it to
 * SetTheme, which records it in CurrentTheme and loads the dictionary. UpdateTheme reloads
 * whatever CurrentTheme holds.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace DD.Themes
{
    public static class ThemesController
    {

        public static ThemeTypes CurrentTheme
        {
            get;
            set;
        } = ThemeTypes.Light;

        /// <summary>
        /// Slot 0 of the application's merged dictionaries is treated as the theme slot, so at
        /// least one merged dictionary must exist before any theme is set; assigning replaces that
        /// slot.
        /// </summary>
        private static ResourceDictionary ThemeDictionary
        {
            get { return Application.Current.Resources.MergedDictionaries[0]; }
            set { Application.Current.Resources.MergedDictionaries[0] = value; }
        }


        private static void ChangeTheme(Uri uri)
        {
            ThemeDictionary = new ResourceDictionary() { Source = uri };

        }

        public static void SetTheme(ThemeTypes theme)
        {
            string path = null;

            CurrentTheme = theme;

            // Any value outside the two enum members leaves path null, so nothing is loaded.
            switch (theme)
            {
                case ThemeTypes.Light:
                    path = "LightTheme";
                    break;
                case ThemeTypes.Dark:
                    path = "DarkTheme";
                    break;
            }

            // CurrentTheme has already been updated at this point; a load failure is swallowed and
            // the old dictionary stays in slot 0.
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    ChangeTheme(new System.Uri($"Themes/{path}.xaml", System.UriKind.Relative));
                }

            }
            catch
            {

            }

        }

        public enum ThemeTypes
        {
            Light,
            Dark
        }

        // false - dark, true - light
        public static bool AppsUseLightTheme
        {
            get
            {
                string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

                // A missing key counts as light mode, and so does a missing value, because it
                // defaults to 1.
                RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath);

                if (rk == null)
                {
                    return true;

                }

                return Convert.ToInt32(rk.GetValue("AppsUseLightTheme", 1)) == 1;
            }
        }

        public static bool SystemUsesLightTheme
        {
            get
            {
                string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

                RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath);

                if (rk == null)
                {
                    return true;

                }

                return Convert.ToInt32(rk.GetValue("SystemUsesLightTheme", 1)) == 1;
            }
        }

        public static void ApplyTheme()
        {

            ThemeTypes t = AppsUseLightTheme ? ThemeTypes.Light : ThemeTypes.Dark;

            // A stored value of 0 or less follows Windows; 1 forces Light and any other positive
            // value forces Dark, so 2 gives Dark.
            int theme = DD.classes.RegistryHelper.GetIntValue("Theme", 0);


            if (theme > 0)
            {
                t = theme == 1 ? ThemeTypes.Light : ThemeTypes.Dark;
            }

            SetTheme(t);
        }

        public static void UpdateTheme()
        {
            SetTheme(CurrentTheme);
        }
    }


}
