/*
 * Derives every mod path from the working directory at first use of the type: BepInEx with its
 * extras, fonts, tmp and log folders, a memo JSON and a sha256 file.
 */
using System.IO;

namespace MtgaMod.Helper
{
    internal static class DirectoryHelper
    {
        /// <summary>
        /// Captured once, so a later change of working directory moves none of these paths.
        /// </summary>
        public static string BaseDirectory { get; } = Directory.GetCurrentDirectory();
        public static string BepinexDirectory { get; } = Path.Combine(BaseDirectory, "BepInEx");
        public static string ExtraDirectory { get; } = Path.Combine(BepinexDirectory, "extras");
        public static string FontDirectory { get; } = Path.Combine(ExtraDirectory, "fonts");
        public static string TempDirectory { get; } = Path.Combine(BepinexDirectory, "tmp");
        public static string LogDirectory { get; } = Path.Combine(BepinexDirectory, "log");
        public static string MemoFilePath { get; } = Path.Combine(ExtraDirectory, "memo.json");
        public static string Sha256FilePath { get; } = Path.Combine(TempDirectory, "MtgaMod.sha256");
    }
}
