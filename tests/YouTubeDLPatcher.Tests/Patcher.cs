/*
 * Stages a private copy of the patcher program with a generated config, a fake registry folder and
 * a local HTTP file server, so tests can run it end to end and inspect the files it leaves. The
 * constructor builds all of this and blocks until the server accepts connections. Serve, Unserve,
 * Key and Old then shape what the next Run sees. Run starts the program under mono with its input
 * closed and returns its whole standard output. Everything lives under one temp root, which
 * Dispose deletes after killing the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace YouTubeDLPatcher.Tests
{
    // Runs the built YouTubeDLPatcher.exe under mono in a working folder of its own, with its own
    // Mono registry folder and its download settings pointed at python3's http.server on 127.0.0.1.
    class Patcher : IDisposable
    {
        /// <summary>
        /// Climbs from the test output folder to the repository and reuses the name of the folder
        /// above the test's target-framework folder, so tests look in the patcher build folder of
        /// the same name.
        /// </summary>
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "../../../../../src/YouTubeDLPatcher/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/YouTubeDLPatcher.exe");

        /// <summary>
        /// A fresh temp folder per instance, so parallel or repeated tests never share state.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly Process server;
        public string Work => Path.Combine(root, "work");

        public Patcher()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so python3 can
            // bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(Work);
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            File.Copy(Exe, Path.Combine(root, "bin", "YouTubeDLPatcher.exe"));
            // Every download setting points at the local server; paths.txt is not served until a
            // test calls Serve, so by default that URL returns 404.
            File.WriteAllText(Path.Combine(root, "bin", "YouTubeDLPatcher.exe.config"), "<configuration><appSettings>" +
                "<add key=\"PathsUrl\" value=\"" + url + "paths.txt\" />" +
                "<add key=\"YouTubeDLUrl\" value=\"" + url + "official/youtube-dl.exe\" />" +
                "<add key=\"MirrorYouTubeDLUrl\" value=\"" + url + "mirror/youtube-dl.exe\" />" +
                "</appSettings></configuration>");
            // The payloads hold the words "official" and "mirror", so a test can tell which URL
            // the program downloaded.
            Serve("official/youtube-dl.exe", "official");
            Serve("mirror/youtube-dl.exe", "mirror");
            server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory host")
                { WorkingDirectory = root, RedirectStandardError = true, RedirectStandardOutput = true });
            // Retries every 100 ms until a TCP connect succeeds, so Run never starts before the
            // server is listening.
            while (true)
            {
                try { new TcpClient("127.0.0.1", port).Dispose(); break; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Creates missing parent folders and overwrites any earlier file, which lets a test change
        /// paths.txt between runs.
        /// </summary>
        public void Serve(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, "host", path)));
            File.WriteAllText(Path.Combine(root, "host", path), text);
        }

        public void Unserve(string path) => File.Delete(Path.Combine(root, "host", path));

        // A key of HKEY_LOCAL_MACHINE with one string value, laid out as Mono keeps it.
        public void Key(string key, string name, string value)
        {
            // Lower-cases the key and turns backslashes into slashes to form the folder path. Each
            // call rewrites values.xml, so a second call for the same key replaces the earlier
            // value. Only the value is HTML-encoded, not the name.
            string folder = Path.Combine(root, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"),
                "<values><value name=\"" + name + "\" type=\"string\">" + WebUtility.HtmlEncode(value) + "</value></values>");
        }

        public string Run()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(root, "bin", "YouTubeDLPatcher.exe"))
                { WorkingDirectory = Work, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Points Mono's registry lookups at the folder that Key fills.
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using var process = Process.Start(start);
            // Closing input makes any read by the program hit end of stream instead of waiting.
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // A StreamingAssets folder under the working folder, holding an old youtube-dl.exe.
        public void Old(string folder)
        {
            Directory.CreateDirectory(Path.Combine(Work, folder));
            File.WriteAllText(Path.Combine(Work, folder, "youtube-dl.exe"), "old");
        }

        // The text of a file under the working folder.
        public string Read(string path) => File.ReadAllText(Path.Combine(Work, path));

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(root, true);
        }
    }
}
