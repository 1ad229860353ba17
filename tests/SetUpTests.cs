using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    public class SetUpTests
    {
        [Fact]
        public void SetUpInstallsAndStartsTheGameAgainAndAgain()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string gameDir = Path.Combine(dir, "SW大话诛仙", "大话诛仙");
            Directory.CreateDirectory(dir);
            try
            {
                // The second run starts over an existing install, so setup must cope with files
                // that are already present.
                for (int run = 0; run < 2; run++)
                {
                    var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sampleSetUp.exe"))
                    {
                        WorkingDirectory = dir,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        StandardOutputEncoding = Encoding.UTF8
                    };
                    using (Process setUp = Process.Start(start))
                    {
                        // Output is read to the end before WaitForExit, so a full pipe cannot
                        // block the child while this process waits.
                        string output = setUp.StandardOutput.ReadToEnd();
                        setUp.WaitForExit();
                        Assert.Equal(0, setUp.ExitCode);
                        Assert.Contains("正在安装游戏", output);
                        Assert.Contains("started in " + gameDir, output);
                    }
                    Assert.True(File.Exists(Path.Combine(gameDir, "大话诛仙.exe")));
                }
            }
            finally
            {
                // The recursive delete removes the whole temp tree even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
