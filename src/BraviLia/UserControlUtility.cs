using Bentley.MicroStation.WPF;
using Common;
using System;
using System.Windows;
using System.Windows.Controls;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MicroStation.WPF.Core;
using Bentley.MicroStation.WPF.Core.Dialog;
using Bentley.Internal.MicroStation.Dialog;
using System.Windows.Forms.Integration;
using Bentley.Interop.MicroStationDGN;

namespace BraviLia
{
    /// <summary>
    /// Provides methods to apply the light theme to Windows and UserControls.
    /// </summary>
    public static class UserControlUtility
    {
        /// <summary>
        /// Applies the light theme to a Window.
        /// </summary>
        /// <param name="window">The Window to set the theme for.</param>
        public static void SetTheme(System.Windows.Window window)
        {
            try
            {
                string assemblyName = "BraviLia";
                string themeFile = "ThemeLightMS.xaml";

                // Clearing first means repeated calls leave one theme dictionary rather than
                // stacking several.
                window.Resources.MergedDictionaries.Clear();
                window.Resources.MergedDictionaries.Add(
                    new ResourceDictionary
                    {
                        Source = new Uri(
                            $"pack://application:,,,/{assemblyName};component/Forms/{themeFile}",
                            UriKind.Absolute)
                    }
                );
            }
            catch (Exception ex)
            {
                // A missing or unloadable theme file is logged and the window keeps whatever
                // resources it already had.
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Applies the light theme to a UserControl.
        /// </summary>
        /// <param name="userControl">The UserControl to set the theme for.</param>
        public static void SetTheme(UserControl userControl)
        {
            // Same steps as the Window overload, for controls hosted outside a themed window,
            // which do not inherit its dictionary.
            try
            {
                string assemblyName = "BraviLia";
                string themeFile = "ThemeLightMS.xaml";

                // Any other merged dictionaries on the control are removed too, not only an
                // earlier theme.
                userControl.Resources.MergedDictionaries.Clear();
                userControl.Resources.MergedDictionaries.Add(
                    new ResourceDictionary
                    {
                        Source = new Uri(
                            $"pack://application:,,,/{assemblyName};component/Forms/{themeFile}",
                            UriKind.Absolute)
                    }
                );
            }
            catch (Exception ex)
            {
                // Failures are logged, not thrown, so a bad theme never stops the control from
                // opening.
                LogUtility.LogEx(ex);
            }
        }
    }
}
