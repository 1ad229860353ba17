/*
 * A caller's update flow with Business: prints the stored version and the update's size, downloads
 * the update (resuming a download that was cut off), then stores the new version.
 * Arguments: the update's URL, the path to save it to, the new version.
 */
using System;
using Business;
namespace UpdateExample
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Stored version: " + VersionManager.Get("version", "none"));
            Console.WriteLine("Update size: " + UpdateManager.GetFileSize(args[0]));

            bool finished = false;
            UpdateManager.DeownloadFileAsync(args[0], args[1], new UpdateManager.DownloadCallback
            {
                DonaloadProcess = (now, total) => Console.WriteLine($"{now} / {total}"),
                DonloadFinish = () => finished = true
            }).Wait();
            if (!finished)
            {
                Console.WriteLine("The download was cut off; run again to resume it.");
                return;
            }

            VersionManager.Set("version", args[2]);
            Console.WriteLine("Stored version: " + args[2]);

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ShortcutHelper.CreateShortcut("UpdateExample");
            }
        }
    }
}
