/*
 * Decides which manifest keys may become paths on disk. A key is a relative path with forward
 * slashes: no root, no drive, no backslash or ':', and no empty, "." or ".." segment, so nothing
 * lands outside data_pak or the game folder.
 */
using System;
using System.IO;
using System.Linq;

namespace BrataRen.Update
{
    public static class SafeNames
    {
        public static bool IsSafePakName(string key)
        {
            return IsSafeRelativePath(key) && key.EndsWith(".pak", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The launcher's own file is refused here: it is replaced only through the manifest's
        /// "launcher" entry, with its rename and restart.
        /// </summary>
        public static bool IsSafeFilePath(string key, string launcherFileName)
        {
            return IsSafeRelativePath(key) && !string.Equals(key, launcherFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Executaveis e bibliotecas so entram com assinatura Authenticode valida.</summary>
        public static bool RequiresAuthenticode(string target)
        {
            string extension = Path.GetExtension(target);
            return string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSafeRelativePath(string key)
        {
            // A drive ("C:") is caught by the ':' check, a rooted key by its empty first segment.
            if (string.IsNullOrEmpty(key) || key.IndexOf('\\') >= 0 || key.IndexOf(':') >= 0)
            {
                return false;
            }
            return key.Split('/').All(segment => segment.Length > 0 && segment != "." && segment != "..");
        }
    }
}
