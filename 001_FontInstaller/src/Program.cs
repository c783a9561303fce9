/*
 * Installs the fonts kept under the current user's roaming application data folder, then exits.
 */
using System;
using System.IO;

namespace FontInstaller
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var fontDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Evrevan Technology\EvrevanIME\evrevan_data\fonts");
            FontInstaller.InstallFontsFromDirectory(fontDir);
        }
    }
}
