/*
 * Classifies a path as PW or file system by a case-insensitive "pw:" prefix; GetFromPath never
 * returns None.
 */
using System;

namespace BraviLia
{
    public static class ProjectMode
    {
        public enum Type
        {
            FileSystem, ProjectWise, None
        };

        private static Type GetFromPath(string path)
        {
            // For example, "PW:\\Proj" gives ProjectWise and "C:\Proj" gives FileSystem; a null
            // path throws.
            if (path.ToLower().StartsWith("pw:"))
            {
                return Type.ProjectWise;
            }
            return Type.FileSystem;
        }
        public static bool IsPWMode(string path)
        {
            return GetFromPath(path) == Type.ProjectWise;
        }
        public static bool IsFileSystemMode(string path)
        {
            return GetFromPath(path) == Type.FileSystem;
        }

    }
}
