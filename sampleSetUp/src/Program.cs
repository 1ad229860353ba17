/*
 * Copies a zip embedded as a manifest resource into a freshly recreated folder named Pre plus
 * GameName under the current directory, extracts it there, and launches the executable from the
 * extracted subfolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
namespace sampleSetUp
{
    class Program
    {
        static string GameName = "大话诛仙";
        static string Pre = "SW";
        static void Main(string[] args)
        {
            Console.WriteLine("正在安装游戏");
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("sampleSetUp.package.lanucher.zip"))
            {
                var dir = Path.Combine(Environment.CurrentDirectory, Pre + GameName);
                // Deleting any earlier folder first matters because ExtractToDirectory throws if a
                // file it would write already exists.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);

                var zipFile = Path.Combine(dir, "lanucher.zip");
                byte[] arry = new byte[stream.Length];
                stream.Read(arry, 0, arry.Length);
                File.WriteAllBytes(zipFile, arry);
                ZipFile.ExtractToDirectory(zipFile, dir);
                // The working directory is set to the executable's folder so relative paths
                // resolve there.
                Process.Start(new ProcessStartInfo(Path.Combine(dir, GameName + "/" + GameName + ".exe")) { WorkingDirectory = Path.Combine(dir, GameName) });
            }
        }
    }
}
