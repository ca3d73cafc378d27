/*
 * Sorts strings in Windows shell logical order through StrCmpLogicalW, so digit runs compare as
 * numbers: "item2" sorts before "item10".
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET.Elements;

namespace Common.Forms
{
    public class NaturalStringComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int StrCmpLogicalW(string x, string y);

        public int Compare(string x, string y)
        {
            return StrCmpLogicalW(x, y);
        }
    }
}
