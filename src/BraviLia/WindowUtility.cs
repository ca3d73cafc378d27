using Bentley.DgnPlatformNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.Internal.MicroStation.Dialog;
using Bentley.MicroStation;
using Bentley.MicroStation.WPF;
using Bentley.MicroStation.WPF.Core;
using Bentley.MicroStation.WPF.Core.Dialog;
using Common;
using System;
using System.Windows;

namespace BraviLia
{
    public static class WindowUtility
    {
        /// <summary>
        /// An empty or null title leaves the window's existing title in place.
        /// </summary>
        public static void SetWindowProperties(Window window, string title = "", ResizeMode resizeMode = ResizeMode.NoResize)
        {
            try
            {
                if (!string.IsNullOrEmpty(title))
                {
                    window.Title = title;
                }
                window.WindowStyle = WindowStyle.SingleBorderWindow;
                window.WindowState = WindowState.Normal;
                window.ResizeMode = resizeMode;


                // Certain UI elements, like scroll bars, don't support inheriting resources from their ancestors and need the theme resource file loaded at their level.
                // Theme each window here that way.  Also remember to do so in the classes' constructors.
                string themeResourceURL = (int)SignsApp.microstation.GetCExpressionValue("userPrefsP->flags.useDarkTheme") == 0 ?
                    "pack://application:,,,/BraviLia;component/Forms/ThemeLightMS.xaml" : "pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml";

                ResourceDictionary dictionary = new ResourceDictionary()
                {
                    Source = new Uri(themeResourceURL, UriKind.Absolute)
                };

                // Clearing first stops the light and dark dictionaries from both being merged when
                // called again.
                window.Resources.MergedDictionaries.Clear();
                window.Resources.MergedDictionaries.Add(dictionary);
            }
            catch (Exception ex)
            {
                // Errors, including a failed theme lookup, are logged so the window still shows
                // with default styling.
                LogUtility.LogEx(ex);
            }
        }
    }
}
