using System;
using System.IO;

namespace Evtavan.BidRadar.Core
{
    public static class AppPaths
    {
        /// <summary>
        /// The LocalApplicationData folder is created on first read; the Evtavan\BidRadar folders
        /// under it exist only after EnsureRoot.
        /// </summary>
        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Evtavan", "BidRadar");

        // Full path of the SQLite lead store
        public static string Database => Path.Combine(Root, "bidradar.db");

        public static void EnsureRoot() => Directory.CreateDirectory(Root);
    }
}
