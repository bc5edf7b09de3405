using System;
using System.IO;

namespace Loadout
{
    public static class Paths
    {
        /// <summary>That file in the per-user data folder, ApplicationData/Loadout, created when missing.</summary>
        public static string File(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Loadout");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
