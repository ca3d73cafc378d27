/*
 * Keeps one template cell per block name and hands out clones, so callers can move or rotate their
 * copy without touching the template. On a miss it attaches the cell library named in the
 * settings, creates the cell by name at the origin and stores it. Entries stay until Clear is
 * called; any exception is logged and gives null.
 */
namespace BraviLia
{
    using System;
    using System.Collections.Generic;
    using Bentley.Interop.MicroStationDGN;

    public static class CellCache
    {
        private static Dictionary<string, CellElement> ElementCache { get; set; } = new Dictionary<string, CellElement>();

        public static void Clear()
        {
            ElementCache.Clear();
        }

        public static CellElement GetCellElement(SignPost post)
        {
            try
            {
                string key = post.BlockName;
                if (ElementCache.ContainsKey(key))
                {
                    // A new clone on every call keeps the stored cell unchanged for later callers.
                    return ElementCache[key].Clone().AsCellElement();
                }

                // The settings path is passed through PWUtility.PWPathToLocalFileSpec before it is
                // attached as a cell library.
                string lib = PWUtility.PWPathToLocalFileSpec(Properties.Settings.Default.userPostBlockLib, "GetCellElement - Post");
                SignsApp.microstation.AttachCellLibrary(lib, MsdConversionMode.msdConversionModeNone);

                CellElement cell = (CellElement)SignsApp.microstation.CreateCellElement3(key, new Point3d(), true);
                ElementCache.Add(key, cell);
                return cell.Clone().AsCellElement();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return null;
        }

        public static CellElement GetCellElement(SignPanel panel)
        {
            try
            {
                string key = panel.BlockName;
                // Set when the cached cell cannot be cloned; the cell is then rebuilt from its
                // library but not stored, because the key is still in the dictionary and Add would
                // throw.
                bool error = false;
                if (ElementCache.ContainsKey(key))
                {
                    try
                    {
                        return ElementCache[key].Clone().AsCellElement();
                    }
                    catch (Exception ex)
                    {
                        error = true;
                        Common.LogUtility.LogError("CellCache.GetCellElement() Exception: " + ex.Message);
                        Common.LogUtility.LogEx(ex);
                    }
                }

                string libraryPath = string.Empty;
                // A panel class containing "spec" in any case, such as "Special", uses the custom
                // guide library; any other class uses the folder string followed directly by the
                // panel's block library name.
                if (panel.PanelClass.ToLower().Contains("spec"))
                {
                    libraryPath = Properties.Settings.Default.userCustomGuide;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(Properties.Settings.Default.userPanelBlockFolder))
                    {
                        // With no panel block folder there is no library to search, so null is
                        // returned and nothing is cached.
                        return null;
                    }
                    else
                        libraryPath = Properties.Settings.Default.userPanelBlockFolder + panel.BlockLibrary;
                }

                Common.LogUtility.LogError("CellCache.GetCellElement() library before =  " + libraryPath);
                libraryPath = PWUtility.PWPathToLocalFileSpec(libraryPath, "GetCellElement - Panel");
                Common.LogUtility.LogError("CellCache.GetCellElement() library after =  " + libraryPath);
                SignsApp.microstation.AttachCellLibrary(libraryPath, MsdConversionMode.msdConversionModeNone);

                CellElement cell = (CellElement)SignsApp.microstation.CreateCellElement3(key, new Point3d(), true);
                if (!error)
                {
                    ElementCache.Add(key, cell);
                }

                return cell.Clone().AsCellElement();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogError("CellCache.GetCellElement():  " + ex.Message);
                Common.LogUtility.LogEx(ex);
            }

            return null;
        }
    }
}
