/*
 * Runs the patcher end to end. Each test builds a fresh Patcher, arranges registry keys, served
 * files and old youtube-dl.exe copies, runs the program, and checks its console text and the files
 * left in the working folder.
 */
using System.IO;
using Xunit;

namespace YouTubeDLPatcher.Tests
{
    public class ProgramTests
    {
        const string Assets = @"VRChat_Data\StreamingAssets";
        const string Oculus = @"SOFTWARE\WOW6432Node\Oculus VR, LLC\Oculus\Config";

        [Fact]
        public void SteamInstallLocationIsPatchedAndBackupReplaced()
        {
            using var patcher = new Patcher();
            // The install location is a folder under the working folder.
            patcher.Key(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 438100", "InstallLocation", Path.Combine(patcher.Work, "VRChat"));
            string folder = @"VRChat\" + Assets;
            patcher.Old(folder);

            string output = patcher.Run();
            Assert.Contains("Detected path = " + Path.Combine(patcher.Work, folder), output);
            Assert.Contains("SUCCESS", output);
            Assert.Equal("official", patcher.Read(folder + "/youtube-dl.exe"));
            // The first run moves the old copy into backup.
            Assert.Equal("old", patcher.Read(folder + "/backup/youtube-dl.exe"));

            // A second run backs up the now-official copy over the earlier backup.
            Assert.Contains("Backed up existing youtube-dl into backup folder", patcher.Run());
            Assert.Equal("official", patcher.Read(folder + "/backup/youtube-dl.exe"));

            // With the download gone the run must not succeed and must leave the installed copy as
            // it was.
            patcher.Unserve("official/youtube-dl.exe");
            Assert.DoesNotContain("SUCCESS", patcher.Run());
            Assert.Equal("official", patcher.Read(folder + "/youtube-dl.exe"));
        }

        [Fact]
        public void OculusLibraryIsPatchedElseOculusLibraryOnADrive()
        {
            using var patcher = new Patcher();
            patcher.Key(Oculus, "InitialAppLibrary", patcher.Work + "/Oculus/");
            patcher.Old(@"Oculus/Software\vrchat-vrchat\" + Assets);
            Assert.Contains("SUCCESS", patcher.Run());
            Assert.Equal("official", patcher.Read(@"Oculus/Software\vrchat-vrchat\" + Assets + "/youtube-dl.exe"));

            // Replaces the library value with a folder that doesn't exist, so the program must
            // fall back to the E: drive path.
            patcher.Key(Oculus, "InitialAppLibrary", patcher.Work + "/Missing/");
            patcher.Old(@"E:\OculusLibrary\Software\vrchat-vrchat\" + Assets);
            Assert.Contains("SUCCESS", patcher.Run());
            Assert.Equal("official", patcher.Read(@"E:\OculusLibrary\Software\vrchat-vrchat\" + Assets + "/youtube-dl.exe"));
            // The missing library folder must not be created by the fallback.
            Assert.False(Directory.Exists(Path.Combine(patcher.Work, "Missing")));
        }

        [Fact]
        public void OnlinePathListPatchesExistingFoldersFromMirrorWhenTrue()
        {
            using var patcher = new Patcher();
            patcher.Old("Found");
            // A first line of "true" selects the mirror download. The rest are folders; only the
            // existing one gets patched.
            patcher.Serve("paths.txt", "true\nFound\nMissing\n");
            string output = patcher.Run();
            Assert.Contains("ONLINE MODE", output);
            Assert.Contains("SUCCESS", output);
            Assert.Equal("mirror", patcher.Read("Found/youtube-dl.exe"));
            Assert.False(Directory.Exists(Path.Combine(patcher.Work, "Missing")));

            // "false" switches back to the official download.
            patcher.Serve("paths.txt", "false\nFound\n");
            patcher.Run();
            Assert.Equal("official", patcher.Read("Found/youtube-dl.exe"));
        }

        [Fact]
        public void LocalModePatchesBuiltInPathWhenListIsNotServed()
        {
            using var patcher = new Patcher();
            // The drive-letter path is read back from the working folder, so the test relies on it
            // resolving relative to where the program runs.
            patcher.Old(@"D:\Steam\steamapps\common\VRChat\" + Assets);
            string output = patcher.Run();
            Assert.Contains("LOCAL MODE", output);
            Assert.Contains("SUCCESS", output);
            Assert.Equal("official", patcher.Read(@"D:\Steam\steamapps\common\VRChat\" + Assets + "/youtube-dl.exe"));
        }

        [Fact]
        public void NothingFoundFailsAndWritesNothing()
        {
            using var patcher = new Patcher();
            patcher.Serve("paths.txt", "false\nMissing\n");
            string output = patcher.Run();
            Assert.Contains("ERROR: Couldn't find directory", output);
            Assert.Contains("FAILED", output);
            // The downloaded list is the only entry left: no folder and no exe is written.
            Assert.Equal(new[] { Path.Combine(patcher.Work, "paths.txt") }, Directory.GetFileSystemEntries(patcher.Work));
        }
    }
}
