using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;

namespace Common
{
    /// <summary>
    /// Level lookups in the active design file. A missing level gives LevelId -1.
    /// </summary>
    public static class LevelUtility
    {
        public static LevelId GetLevelByName(string levelName)
        {
            var level = Session.Instance.GetActiveDgnFile().GetLevelCache().GetLevelByName(levelName);
            return level != null ? level.LevelId : (LevelId)(-1);
        }

        public static void BuildLayerList(ref List<string> layerList)
        {
            foreach (Bentley.Interop.MicroStationDGN.Level level in Utilities.ComApp.ActiveDesignFile.Levels)
                layerList.Add(level.Name);
        }
    }
}
