/*
 * Applies the BraviLia light theme resource dictionary to a WPF Window or UserControl, replacing
 * whatever dictionaries were merged into its resources before.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Common;

namespace SignsCommon
{
  public static class UserControlUtility
  {
    public static void SetTheme(Window window)
    {
      try
      {
        string assemblyName = "BraviLia";
        string themeFile = "ThemeLightMS.xaml";
        // Clearing first drops any earlier merged dictionaries, so calling SetTheme twice leaves a
        // single theme dictionary instead of stacking copies.
        window.Resources.MergedDictionaries.Clear();
        // Pack URI into the BraviLia assembly; if it cannot be resolved the error is logged and
        // the element stays unthemed.
        ResourceDictionary resourceDict = new ResourceDictionary
        {
          Source = new Uri($"pack://application:,,,/{assemblyName};component/Forms/{themeFile}", UriKind.Absolute)
        };
        window.Resources.MergedDictionaries.Add(resourceDict);
      }
      catch (Exception ex)
      {
        LogUtility.LogEx(ex);
      }
    }

    /// <summary>
    /// Same steps as the Window overload, applied to the UserControl's own resources; a failure is
    /// logged and not rethrown.
    /// </summary>
    public static void SetTheme(UserControl userControl)
    {
      try
      {
        string assemblyName = "BraviLia";
        string themeFile = "ThemeLightMS.xaml";
        userControl.Resources.MergedDictionaries.Clear();
        ResourceDictionary resourceDict = new ResourceDictionary
        {
          Source = new Uri($"pack://application:,,,/{assemblyName};component/Forms/{themeFile}", UriKind.Absolute)
        };
        userControl.Resources.MergedDictionaries.Add(resourceDict);
      }
      catch (Exception ex)
      {
        LogUtility.LogEx(ex);
      }
    }
  }
}
