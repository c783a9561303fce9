/*
 * Runs the built font installer under mono against a throwaway Windows-like tree and checks its
 * files, console output and win.ini. Environment variables point the installer's Windows directory
 * and config home into a temporary root, so the host system is never touched. The source folder
 * mixes real DejaVu fonts, a nested subfolder, a name that already exists, a fake .ttf and a
 * non-font file. The test then asserts which files are copied or replaced and which get win.ini
 * entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace FontInstaller.Tests
{
    public class InstallFontsTests
    {
        /// <summary>
        /// Host directory of DejaVu fonts, which must exist on the test machine.
        /// </summary>
        private const string DejaVu = "/usr/share/fonts/truetype/dejavu";

        /// <summary>
        /// Single throws unless exactly one metadata entry has this key.
        /// </summary>
        private static string FontInstallerExe => typeof(InstallFontsTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "FontInstallerExe").Value!;

        [Fact]
        public async Task InstallsNewFontsReplacesOnlyTheNamedOneAndReportsBrokenFiles()
        {
            string root = Directory.CreateTempSubdirectory("fontinstaller-").FullName;
            try
            {
                string windir = Path.Combine(root, "windows");
                string fonts = Path.Combine(windir, "Fonts");
                string config = Path.Combine(root, "config");
                // Source fonts sit in this nested folder under the directory passed as
                // XDG_CONFIG_HOME.
                string source = Path.Combine(config, "Evrevan Technology", "EvrevanIME", "evrevan_data", "fonts");
                Directory.CreateDirectory(fonts);
                // The sub folder shows nested fonts are installed too, since DejaVuSansMono is
                // expected in Fonts.
                Directory.CreateDirectory(Path.Combine(source, "sub"));

                File.Copy(Path.Combine(DejaVu, "DejaVuSans.ttf"), Path.Combine(source, "DejaVuSans.ttf"));
                File.Copy(Path.Combine(DejaVu, "DejaVuSansMono.ttf"), Path.Combine(source, "sub", "DejaVuSansMono.ttf"));
                File.Copy(Path.Combine(DejaVu, "DejaVuSerif.ttf"), Path.Combine(source, "DejaVuSerif.ttf"));
                // Bold data under a name already in Fonts, so a byte match later proves it was
                // overwritten.
                File.Copy(Path.Combine(DejaVu, "DejaVuSans-Bold.ttf"), Path.Combine(source, "EvrevanQaganTig.ttf"));
                // broken.ttf has a font extension but no font data; readme.txt must be ignored.
                File.WriteAllText(Path.Combine(source, "broken.ttf"), "no font here");
                File.WriteAllText(Path.Combine(source, "readme.txt"), "not a font");
                // DejaVuSerif must survive unchanged, while EvrevanQaganTig must be replaced.
                File.WriteAllText(Path.Combine(fonts, "DejaVuSerif.ttf"), "already installed");
                File.WriteAllText(Path.Combine(fonts, "EvrevanQaganTig.ttf"), "old version");

                var start = new ProcessStartInfo("mono", $"\"{FontInstallerExe}\"")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                start.Environment["WINDIR"] = windir;
                start.Environment["XDG_CONFIG_HOME"] = config;
                // MONO_IOMAP=all makes mono match paths case-insensitively; LC_ALL fixes the
                // encoding of the output.
                start.Environment["MONO_IOMAP"] = "all";
                start.Environment["LC_ALL"] = "C.UTF-8";
                using var process = Process.Start(start)!;
                // stderr is drained concurrently so a full pipe cannot block the child while
                // stdout is read.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();

                Assert.True(process.ExitCode == 0, await error);
                // An exact match means this failure line is the only output, with no trailing
                // newline.
                Assert.Equal("安装字体 broken.ttf 失败: 字体注册失败", output);
                // broken.ttf is still copied even though it fails registration.
                Assert.Equal(
                    new[] { "DejaVuSans.ttf", "DejaVuSansMono.ttf", "DejaVuSerif.ttf", "EvrevanQaganTig.ttf", "broken.ttf" },
                    Directory.GetFiles(fonts).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(File.ReadAllBytes(Path.Combine(DejaVu, "DejaVuSans.ttf")), File.ReadAllBytes(Path.Combine(fonts, "DejaVuSans.ttf")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(DejaVu, "DejaVuSansMono.ttf")), File.ReadAllBytes(Path.Combine(fonts, "DejaVuSansMono.ttf")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(DejaVu, "DejaVuSans-Bold.ttf")), File.ReadAllBytes(Path.Combine(fonts, "EvrevanQaganTig.ttf")));
                Assert.Equal("already installed", File.ReadAllText(Path.Combine(fonts, "DejaVuSerif.ttf")));

                // Entry order is not fixed, so the lines after the header are sorted before
                // comparing; neither DejaVuSerif nor broken.ttf gets an entry.
                string[] winIni = File.ReadAllLines(Path.Combine(windir, "win.ini"));
                Assert.Equal("[fonts]", winIni[0]);
                Assert.Equal(
                    new[]
                    {
                        "DejaVuSans (TrueType)=DejaVuSans.ttf",
                        "DejaVuSansMono (TrueType)=DejaVuSansMono.ttf",
                        "EvrevanQaganTig (TrueType)=EvrevanQaganTig.ttf",
                    },
                    winIni.Skip(1).OrderBy(l => l, StringComparer.Ordinal));
            }
            finally
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }
}
