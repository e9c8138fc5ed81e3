/*
 * A console tool that finds a game's StreamingAssets folders on the local disks and replaces the
 * youtube-dl.exe in each one with a freshly downloaded copy, keeping the old file in a "backup"
 * subfolder. Main first fetches paths.txt, whose first line decides whether the mirror URL is
 * used. It then looks for install folders in the registry and patches them. If none are found, it
 * tries every candidate directory in the downloaded list, or in the built-in list when offline.
 * replaceYouTubeDL backs up through backupFile and then downloads, reading the static useMirror
 * flag that Main must set before any call.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;

namespace YouTubeDLPatcher
{
    class Program
    {
        /// <summary>
        /// Set only from the first line of paths.txt. Read by replaceYouTubeDL to choose between
        /// the YouTubeDLUrl and MirrorYouTubeDLUrl settings.
        /// </summary>
        static bool useMirror = false;
        /// <summary>
        /// Every existing candidate directory is patched, not just the first. Registry-detected
        /// folders take priority and end the run early when any is found.
        /// </summary>
        static void Main(string[] args)
        {
            // Only printed in the banner.
            double ver = 2;
            bool online = false;
            bool success = false;

            Console.WriteLine("***youtube-dl Patcher v" + ver + " by ExampleDev***");

            // Fallback candidates, used only when paths.txt could not be downloaded.
            String[] pathsArray =
        {
                @"C:\Program Files (x86)\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\Program Files (x86)\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"E:\Program Files (x86)\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"C:\SteamLibrary\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\SteamLibrary\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"E:\SteamLibrary\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"E:\Games\SteamLibrary\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"E:\Games\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"C:\Program Files\Oculus\Software\Software\vrchat-vrchat\VRChat_Data\StreamingAssets",
                @"E:\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"E:\Program Files\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"E:\Pelit\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"D:\OculusLibrary\Software\vrchat-vrchat\VRChat_Data\StreamingAssets",
                @"E:\User\Spiele\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\Archivos de programa\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",


                @"D:\Steam Games\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"E:\Games\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"D:\SteamLibrary [Games]\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\New folder\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"E:\Downloads Games\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                
                @"H:\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\Steam Library\steamapps\common\VRChat\VRChat_Data\StreamingAssets",

                @"D:\Program Files\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"D:\Oculus Apps\Software\vrchat-vrchat\VRChat_Data\StreamingAssets",

                @"F:\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"F:\Program Files (x86)\Steam\steamapps\common\VRChat\VRChat_Data\StreamingAssets",
                @"F:\Oculus Apps\Software\vrchat-vrchat\VRChat_Data\StreamingAssets"
          };


            Console.WriteLine("Downloading latest path locations...");
            // paths.txt is saved into the current directory, so a later step reads whatever file
            // sits there.
            Uri uri = new Uri(System.Configuration.ConfigurationManager.AppSettings["PathsUrl"]);
            using (var client = new WebClient())
            {
                try
                {
                    // Any failure here, such as a bad URL setting or no network, only switches to
                    // local mode.
                    client.DownloadFile(uri, Path.Combine(Environment.CurrentDirectory, "paths.txt"));
                    online = true;
                    Console.WriteLine("ONLINE MODE");
                }
                catch (Exception e)
                {
                    online = false;
                    Console.WriteLine("LOCAL MODE");
                }
            }

            if (online) 
            {
                // Expected layout of paths.txt: line one is the literal flag "true" for the
                // mirror, and every later line is one candidate directory.
                if (File.ReadLines(Path.Combine(Environment.CurrentDirectory, "paths.txt")).ToArray()[0] == "true") 
                {
                    useMirror = true;
                }
            }

            // The view is chosen to match the OS bitness, so a 32-bit process still reads the
            // 64-bit hive.
            Microsoft.Win32.RegistryKey registry = (Environment.Is64BitOperatingSystem == true) ? Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64) : Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

            string steamLocation = "";
            string oculusLocation = "";
            
            try {
                // A missing key or value makes the chain throw, and the empty catch leaves
                // steamLocation as "". For example, an InstallLocation of C:\Games\X becomes
                // C:\Games\X\VRChat_Data\StreamingAssets.
                steamLocation = registry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 438100").GetValue("InstallLocation").ToString();
                // The suffix is appended only to a non-empty value, so an empty value still fails
                // the length check below.
                if (steamLocation != "") {
                    steamLocation += @"\VRChat_Data\StreamingAssets";
                }
            } catch {}

            try {
                // The library path is concatenated with no separator, so it must already end in a
                // backslash. For example, D:\Lib\ yields
                // D:\Lib\Software\vrchat-vrchat\VRChat_Data\StreamingAssets.
                oculusLocation = registry.OpenSubKey(@"SOFTWARE\WOW6432Node\Oculus VR, LLC\Oculus\Config").GetValue("InitialAppLibrary").ToString() + @"Software\vrchat-vrchat\VRChat_Data\StreamingAssets";
            } catch { }


            if (steamLocation.Length > 0) {
                replaceYouTubeDL(steamLocation);
                success = true;
            }

            if (oculusLocation.Length > 0) {
                // When the configured library folder is missing, drives C to H are probed for a
                // fixed OculusLibrary layout. Each match is patched.
                if (!Directory.Exists(oculusLocation)) {
                    string[] drivesArray = { "C", "D", "E", "F", "G", "H" };
                    foreach (string drive in drivesArray) {
                        if (Directory.Exists(drive + @":\OculusLibrary\Software\vrchat-vrchat\VRChat_Data\StreamingAssets")) {
                            replaceYouTubeDL(drive + @":\OculusLibrary\Software\vrchat-vrchat\VRChat_Data\StreamingAssets");
                            success = true;

                        }
                    }
                } else {
                    replaceYouTubeDL(oculusLocation);
                    success = true;
                }
            }

            if (success)
            {
                Console.WriteLine("youtube-dl downloaded");
                Console.WriteLine("You're all set!...");
                Console.WriteLine("SUCCESS: You can close the app now and restart VRChat...");
                Console.ReadLine();
                // Returning here skips the list-based search below.
                return;
            }

            if (online) 
            {
                // The file is re-read and the mirror flag re-checked. The loop starts at index 1
                // to skip the flag line.
                String[] paths = File.ReadLines(Path.Combine(Environment.CurrentDirectory, "paths.txt")).ToArray();
                if (paths[0] == "true") {
                    useMirror = true;
                }

                for (int i = 1; i < paths.Length; i++) 
                {
                    if (Directory.Exists(paths[i]))
                    {
                        replaceYouTubeDL(paths[i]);
                        success = true;
                    }
                }
            }
            else 
            {
                // The built-in list has no flag line, so this loop starts at index 0.
                for (int i = 0; i < pathsArray.Length; i++)
                {
                    if (Directory.Exists(pathsArray[i]))
                    {
                        replaceYouTubeDL(pathsArray[i]);
                        success = true;
                    }
                }
            }

            if (success)
            {
                Console.WriteLine("youtube-dl downloaded");
                Console.WriteLine("You're all set!...");
                Console.WriteLine("SUCCESS: You can close the app now and restart VRChat...");
                // Waits for Enter so the console window stays open.
                Console.ReadLine();
            }

            // Reached only when no candidate directory existed.
            if (!success)
            {

                Console.WriteLine("ERROR: Couldn't find directory");
                Console.WriteLine("FAILED: Contact ExampleDev#0000 on Discord for help . . .");
                Console.ReadLine();
            }

        }

        /// <summary>
        /// The download always targets path\youtube-dl.exe. If it fails, the backed-up copy is
        /// restored and the exception is rethrown out of Main.
        /// </summary>
        private static void replaceYouTubeDL(String path) 
        {
            string backupPath = Path.Combine(path, "backup");
            Console.WriteLine("Detected path = " + path);
            // Checked before backupFile runs, because backupFile deletes the original after
            // copying it. This flag records whether there is a backup to restore.
            bool backedUp = File.Exists(Path.Combine(path, "youtube-dl.exe"));
            if (!Directory.Exists(backupPath))
            {
                // backup folder doesn't exist, make a new one
                Console.WriteLine("Backup folder doesn't exist, creating the directory");
                Directory.CreateDirectory(backupPath);
                backupFile(path, backupPath);
            }
            else
            {
                Console.WriteLine("Backed up existing youtube-dl into backup folder");
                backupFile(path, backupPath);
            }
            Console.WriteLine("Downloading latest version of youtube-dl");
            Uri url = new Uri(System.Configuration.ConfigurationManager.AppSettings["YouTubeDLUrl"]);
            // useMirror must already be set by Main at this point.
            if (useMirror) {  url = new Uri(System.Configuration.ConfigurationManager.AppSettings["MirrorYouTubeDLUrl"]); }
            using (WebClient Client = new WebClient())
            {
                try
                {
                    Client.DownloadFile(url, Path.Combine(path, "youtube-dl.exe"));
                }
                catch
                {
                    // download failed, put the backed up youtube-dl back
                    if (backedUp) { File.Copy(Path.Combine(backupPath, "youtube-dl.exe"), Path.Combine(path, "youtube-dl.exe"), true); }
                    throw;
                }
            }
        }

        /// <summary>
        /// Moves path\youtube-dl.exe into backupPath, so afterwards the original no longer exists.
        /// Does nothing when there is no exe to back up.
        /// </summary>
        private static void backupFile(String path, String backupPath)
        {
            if (!File.Exists(Path.Combine(path, "youtube-dl.exe")))
            {
                // youtube-dl not found at location
                Console.WriteLine("youtube-dl not found, downloading it");
                return;
            }
            else
            {
                // backup youtube-dl to backup folder
                String filePath = Path.Combine(backupPath, "youtube-dl.exe");
                // File.Copy below is called without overwrite and would throw on an existing
                // backup, so the old backup is removed first. Its attributes are cleared because
                // deleting a read-only file fails.
                if (File.Exists(filePath))
                {
                    // remove readonly attribute
                    System.IO.File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
                // remove readonly attribute
                System.IO.File.SetAttributes(Path.Combine(path, "youtube-dl.exe"), FileAttributes.Normal);
                // Only one backup generation is kept. Each run replaces the previous backup with
                // the current exe.
                File.Copy(Path.Combine(path, "youtube-dl.exe"), Path.Combine(backupPath, "youtube-dl.exe"));
                // remove readonly attribute
                System.IO.File.SetAttributes(Path.Combine(path, "youtube-dl.exe"), FileAttributes.Normal);
                // The original is removed so the download writes a new file rather than one that
                // may be read-only.
                File.Delete(Path.Combine(path, "youtube-dl.exe"));
            }
        }

    }
}
