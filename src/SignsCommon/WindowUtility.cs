/*
 * Sets a WPF window's title, border style, normal state and resize mode, then replaces its merged
 * resources with the BraviLia theme dictionary; errors are logged, not thrown.
 */
using System;
using System.Windows;
using Common;

namespace SignsCommon
{
  public static class WindowUtility
  {
    public static void SetWindowProperties(Window window, string title = "", ResizeMode resizeMode = ResizeMode.NoResize)
    {
      try
      {
        // An empty or omitted title keeps the window's existing title.
        if (!string.IsNullOrEmpty(title)) window.Title = title;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.WindowState = WindowState.Normal;
        window.ResizeMode = resizeMode;
        string assemblyName = "BraviLia";
        string themeFile = "ThemeLightMS.xaml";
        window.Resources.MergedDictionaries.Clear();
        ResourceDictionary resourceDict = new ResourceDictionary();
        resourceDict.Source = new System.Uri($"pack://application:,,,/{assemblyName};component/Forms/{themeFile}", UriKind.Absolute);
        window.Resources.MergedDictionaries.Add(resourceDict);
      }
      catch (Exception ex)
      {
        LogUtility.LogEx(ex);
      }
    }
  }
}
