/*
 * Downloads a module update package synchronously into a given folder, naming the file after the
 * last segment of the package link with "%20" turned back into spaces.
 */
using System;
using System.Net;

namespace Renmeza.Torridon.ModuleSelector
{
    class DownloadModuleUpdates
    {
        internal static void DownloadUpdate(ModuleUpdateInfo Update, string Path)
        {
            String URL = Update.PackageLink;
            int LastSlash = URL.LastIndexOf('/');
            String FileName;
            if(LastSlash != 0)
            {
                FileName = URL.Substring(LastSlash + 1);
                FileName = FileName.Replace("%20", " ");
            }
            else 
            {
                FileName = "Galterel Update Pack.zip";
            }
            WebClient wc = new WebClient();
            // This blocks until the file is written. A backslash is always inserted, so Path
            // should not already end in one.
            wc.DownloadFile(URL, Path + "\\" + FileName);
        }
    }
}
