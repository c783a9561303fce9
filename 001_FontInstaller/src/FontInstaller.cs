/*
 * Copies every .ttf and .otf file found anywhere under a source directory into the Windows Fonts
 * folder. It then registers each copied font with GDI for the current session and writes a fonts
 * entry so Windows loads it at startup. Files already in the Fonts folder are skipped, except one
 * named file, which is replaced every time. A failure on one file is written to the console, and
 * the loop goes on to the next file.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;


namespace FontInstaller
{
    public class FontInstaller
    {
        [DllImport("gdi32.dll")]
        private static extern int AddFontResource(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WriteProfileString(string section, string key, string value);

        // 从指定目录安装所有字体
        public static void InstallFontsFromDirectory(string sourceDir)
        {
            string systemFontDir = Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "Fonts");
            var installedFonts = new List<string>(new InstalledFontCollection().Families.Select(f => f.Name));

            // The extension check ignores case, so "A.TTF" and "b.Otf" both pass the filter.
            var fontFiles = Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                            f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase));
            foreach (var srcFile in fontFiles)
            {
                string fileName = Path.GetFileName(srcFile);
                string destFile = Path.Combine(systemFontDir, fileName);


                // A file that already exists is copied again only when it has this name.
                if (fileName.Equals("EvrevanQaganTig.ttf", StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(destFile))
                {
                    try
                    {


                        // 复制字体文件到系统字体目录
                        File.Delete(destFile);
                        File.Copy(srcFile, destFile, overwrite: true);

                        // 注册字体到系统
                        if (AddFontResource(destFile) == 0)
                            throw new Exception("字体注册失败");

                        // 将条目添加到注册表 HKLM\Software\Microsoft\Windows NT\CurrentVersion\fonts，这会告诉Windows启动时从系统字体目录加载指定的字体文件。
                        WriteProfileString("fonts", Path.GetFileNameWithoutExtension(fileName) + " (TrueType)", fileName);

                    }
                    catch (Exception ex)
                    {
                        Console.Write($"安装字体 {fileName} 失败: {ex.Message}");
                    }
                }
            }
        }
    }
}
