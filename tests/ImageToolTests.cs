/*
 * Launches the built ImageTool through dotnet in a temp working folder and checks what it leaves
 * there. Given a folder and an extension, it must write sorted and unsorted CSV results and an
 * HTML page. Given one argument, it must print usage and write no file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Anomalies.Tests
{
    // Runs the built image tool as a user does, in a temp working folder.
    public class ImageToolTests
    {
        static string ToolDll()
        {
            var here = AppContext.BaseDirectory;   // tests/bin/<cfg>/net10.0/
            // The parent of the framework folder is the <cfg> folder, so the tool is looked up
            // under the same configuration name as the tests.
            var cfg = new DirectoryInfo(here).Parent!.Name;
            // Four levels up from net10.0 is the folder that holds both tests and tool.
            return Path.GetFullPath(Path.Combine(here, "../../../../tool/bin", cfg, "net10.0/ImageTool.dll"));
        }

        static (string output, string dir) Run(Action<string> setup, params string[] args)
        {
            var dir = Directory.CreateTempSubdirectory("imgtool").FullName;
            setup(dir);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(ToolDll());
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // The output is read to the end before WaitForExit, so a full pipe cannot stall the
            // child process.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A non-zero exit fails the test, even for the usage case.
            Assert.Equal(0, p.ExitCode);
            return (output, dir);
        }

        // 64x64 grayscale PGM: a checkerboard, or noise for the odd one
        static void WritePgm(string path, bool odd)
        {
            var rnd = new Random(5);
            var data = new byte[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    data[y * 64 + x] = odd ? (byte)rnd.Next(256) : (byte)(((x / 8 + y / 8) % 2) == 0 ? 128 : 188);
            using var f = File.Create(path);
            var head = System.Text.Encoding.ASCII.GetBytes("P5 64 64 255\n");
            f.Write(head); f.Write(data);
        }

        [Fact]
        public void RanksTheOddImageFirst()
        {
            var (_, dir) = Run(d =>
            {
                Directory.CreateDirectory(Path.Combine(d, "imgs/sub"));
                for (int i = 0; i < 4; i++) WritePgm(Path.Combine(d, "imgs", $"a{i}.pgm"), false);
                WritePgm(Path.Combine(d, "imgs/sub/odd.pgm"), true);
            }, "imgs", "pgm");
            var sorted = File.ReadAllLines(Path.Combine(dir, "result_sorted.csv"));
            // Five lines: one per image, the image in the subfolder included, with no header line.
            Assert.Equal(5, sorted.Length);
            Assert.EndsWith("odd.pgm", sorted[0]);
            Assert.Equal(5, File.ReadAllLines(Path.Combine(dir, "result_unsorted.csv")).Length);
            Assert.Contains("odd.pgm", File.ReadAllText(Path.Combine(dir, "result.htm")));
        }

        [Fact]
        public void OneArgumentPrintsUsage()
        {
            var (output, dir) = Run(_ => { }, "imgs");
            Assert.Contains("Please provide folder name and image file extension", output);
            // With one argument the working folder must stay without any file.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
