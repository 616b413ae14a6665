// Stand-in for the real update server, which can't be had here: it publishes a game folder as a
// signed manifest plus gzip .pak files, signed with the test key (stubs/test-key.txt), and serves
// them over HTTP on 127.0.0.1. The manifest format and signature are the launcher's own code.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using BraraTix;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "publish")
            {
                Publish(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
                return 0;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                Serve(args[1], int.Parse(args[2]));
                Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[2] + "/updater/");
                Thread.Sleep(Timeout.Infinite);
            }
            Console.Error.WriteLine("usage: publish <gameDir> <siteDir> <version> [<launcherExe>] | serve <siteDir> <port>");
            return 2;
        }

        // Lineas de la clave de prueba: n y d en hex
        public static string[] TestKey()
        {
            return File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-key.txt"));
        }

        public static void Publish(string gameDir, string siteDir, string version, string launcherExe)
        {
            var m = new Manifest { Version = version };
            string full = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string[] files = Directory.GetFiles(full, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string f in files)
            {
                var e = new ManifestEntry { Path = Util.Portable(f.Substring(full.Length)), Size = new FileInfo(f).Length };
                e.Mode = e.Path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) ? EntryMode.KeepIfExists : EntryMode.Required;
                e.PackedSize = Pack(f, siteDir, out e.Hash);
                m.Files.Add(e);
            }
            string manifestFile = Path.Combine(siteDir, "manifest.txt");
            if (File.Exists(manifestFile))
                foreach (ManifestEntry old in Manifest.Parse(File.ReadAllText(manifestFile)).Files)
                    if (!m.Files.Exists(x => string.Equals(x.Path, old.Path, StringComparison.OrdinalIgnoreCase)))
                        m.Deletes.Add(old.Path);
            if (launcherExe != null)
            {
                m.LauncherSize = new FileInfo(launcherExe).Length;
                m.LauncherPacked = Pack(launcherExe, siteDir, out m.LauncherHash);
            }
            byte[] body = new UTF8Encoding(false).GetBytes(m.Serialize());
            string[] key = TestKey();
            File.WriteAllBytes(manifestFile, body);
            File.WriteAllText(Path.Combine(siteDir, "manifest.sig"), Util.Sign(body, key[0], key[1]));
        }

        // Escribe files/<hash>.pak (gzip del archivo) y devuelve su tamano
        static long Pack(string file, string siteDir, out string hash)
        {
            hash = Util.Sha256File(file, null);
            string pak = Path.Combine(siteDir, "files", hash + ".pak");
            Directory.CreateDirectory(Path.GetDirectoryName(pak));
            using (var fin = File.OpenRead(file))
            using (var fout = File.Create(pak))
            using (var gz = new GZipStream(fout, CompressionMode.Compress))
                fin.CopyTo(gz);
            return new FileInfo(pak).Length;
        }

        /// <summary>
        /// Serves siteDir under http://127.0.0.1:port/updater/ until the listener is closed.
        /// </summary>
        public static HttpListener Serve(string siteDir, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/updater/");
            listener.Start();
            var t = new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(siteDir, ctx); });
                }
            });
            t.IsBackground = true;
            t.Start();
            return listener;
        }

        static void Answer(string siteDir, HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.Substring("/updater/".Length));
                string file = Path.Combine(siteDir, Util.Local(rel));
                if (!Util.IsSafeRelativePath(rel) || !File.Exists(file))
                {
                    resp.StatusCode = 404;
                    return;
                }
                using (var fs = File.OpenRead(file))
                {
                    long from = 0;
                    string range = ctx.Request.Headers["Range"];
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                    {
                        from = long.Parse(range.Substring(6, range.Length - 7));
                        resp.StatusCode = 206;
                        resp.AddHeader("Content-Range", "bytes " + from + "-" + (fs.Length - 1) + "/" + fs.Length);
                        fs.Position = from;
                    }
                    resp.ContentLength64 = fs.Length - from;
                    fs.CopyTo(resp.OutputStream);
                }
            }
            catch { try { resp.StatusCode = 500; } catch { } }
            finally { try { resp.Close(); } catch { } }
        }
    }
}
