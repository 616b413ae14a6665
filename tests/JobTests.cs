using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BraraTix;
using Xunit;

namespace BraraTix.Tests
{
    /// <summary>
    /// The launcher's jobs through Updater.Run, as MainForm starts them, against the update server
    /// stand-in on a free 127.0.0.1 port.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// All tests share this one site folder and server; each Publish overwrites its manifest,
        /// and paths missing from the previous manifest become deletes.
        /// </summary>
        static readonly string Site = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "braratix-site-" + Guid.NewGuid().ToString("N"))).FullName;
        static readonly int Port;
        static HttpListener server;
        readonly List<string> dirs = new List<string>();
        readonly Random rnd = new Random();

        static JobTests()
        {
            // Port 0 lets the system pick a free loopback port; the probe is stopped so the server
            // can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // antes de que Config se use por primera vez
            Environment.SetEnvironmentVariable("LAUNCHER_URL", "http://127.0.0.1:" + Port + "/updater/");
            // Only the public half of the test key reaches the launcher, so manifests signed by
            // Publish verify.
            Environment.SetEnvironmentVariable("LAUNCHER_PUBN", UpdateServer.Program.TestKey()[0]);
            server = UpdateServer.Program.Serve(Site, Port);
        }

        public void Dispose()
        {
            foreach (string d in dirs) try { Directory.Delete(d, true); } catch { }
        }

        string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "braratix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            dirs.Add(d);
            return d;
        }

        byte[] Bytes(int n)
        {
            var b = new byte[n];
            rnd.NextBytes(b);
            return b;
        }

        static string Put(string dir, string rel, byte[] data)
        {
            string f = Path.Combine(dir, Util.Local(rel));
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllBytes(f, data);
            return f;
        }

        static byte[] Read(string dir, string rel)
        {
            return File.ReadAllBytes(Path.Combine(dir, Util.Local(rel)));
        }

        static UpdateResult Run(string root, bool deep)
        {
            return new Updater { Root = root, SelfUpdate = false, Deep = deep }.Run();
        }

        // Juego de ejemplo publicado: el exe, su Option.ini y dos archivos de datos
        string PublishGame(string version)
        {
            string game = NewDir();
            // Random contents give new hashes on every publish, so each test's packs are its own.
            Put(game, @"system\L2.exe", Bytes(5000));
            Put(game, @"system\Option.ini", Encoding.ASCII.GetBytes("[Video]\r\nWidth=1024\r\n"));
            Put(game, @"data\a.dat", Bytes(200000));
            Put(game, @"data\b.dat", Bytes(120000));
            UpdateServer.Program.Publish(game, Site, version, null);
            return game;
        }

        [Fact]
        public void InstallIntoEmptyFolder()
        {
            string game = PublishGame("1");
            string root = Path.Combine(NewDir(), "BraraTix");
            UpdateResult r = Run(root, false);
            Assert.True(r.Ok, r.Message);
            // An empty folder needs all four files.
            Assert.Equal(4, r.Downloaded);
            Assert.Equal("1", r.ManifestVersion);
            foreach (string rel in new[] { @"system\L2.exe", @"system\Option.ini", @"data\a.dat", @"data\b.dat" })
                Assert.Equal(Read(game, rel), Read(root, rel));
            // The game file records the exe's path relative to root.
            Assert.Equal(@"system\L2.exe", File.ReadAllText(Path.Combine(root, Updater.GameFileName)));
            Assert.Equal(Path.Combine(root, "system", "L2.exe"), Updater.GetGameExe(root));
        }

        [Fact]
        public void UpdateDownloadsOnlyTheChangedFileKeepsSettingsAndDeletes()
        {
            string game = PublishGame("1");
            string root = NewDir();
            Assert.True(Run(root, false).Ok);
            byte[] mine = Encoding.ASCII.GetBytes("[Video]\r\nWidth=1920\r\n");
            Put(root, @"system\Option.ini", mine);
            // a.dat changes, the served Option.ini changes but .ini entries are kept if present,
            // and b.dat goes, so only a.dat is downloaded and b.dat is deleted.
            Put(game, @"data\a.dat", Bytes(150000));
            Put(game, @"system\Option.ini", Encoding.ASCII.GetBytes("[Video]\r\nWidth=800\r\n"));
            File.Delete(Path.Combine(game, Util.Local(@"data\b.dat")));
            UpdateServer.Program.Publish(game, Site, "2", null);

            UpdateResult r = Run(root, false);
            Assert.True(r.Ok, r.Message);
            Assert.Equal(1, r.Downloaded);
            Assert.Equal(string.Format(Lang.T("updated"), 1), r.Message);
            Assert.Equal(Read(game, @"data\a.dat"), Read(root, @"data\a.dat"));
            Assert.Equal(mine, Read(root, @"system\Option.ini"));
            Assert.False(File.Exists(Path.Combine(root, Util.Local(@"data\b.dat"))));
        }

        [Fact]
        public void RepairReplacesAFileThatThePlainRunTrusts()
        {
            string game = PublishGame("1");
            string root = NewDir();
            Assert.True(Run(root, false).Ok);
            string f = Path.Combine(root, Util.Local(@"data\a.dat"));
            // una fecha en segundos enteros, que Mono puede volver a poner tal cual
            var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(f, time);
            // With the time set, a plain run must accept the file, which makes this the baseline.
            Assert.Equal(0, Run(root, false).Downloaded);
            byte[] damaged = Read(root, @"data\a.dat");
            // Flipping one byte keeps the size, and the restored write time hides the change from
            // a plain run; only a deep run replaces the file.
            damaged[1000] ^= 0xff;
            File.WriteAllBytes(f, damaged);
            File.SetLastWriteTimeUtc(f, time);

            UpdateResult plain = Run(root, false);
            Assert.Equal(Lang.T("uptodate"), plain.Message);
            Assert.Equal(damaged, File.ReadAllBytes(f));
            UpdateResult deep = Run(root, true);
            Assert.True(deep.Ok, deep.Message);
            Assert.Equal(1, deep.Downloaded);
            Assert.Equal(Read(game, @"data\a.dat"), File.ReadAllBytes(f));
        }

        [Fact]
        public void RefusesAnotherKeyAndReportsNoServer()
        {
            PublishGame("1");
            string[] other = RulesTests.NewKey();
            byte[] body = File.ReadAllBytes(Path.Combine(Site, "manifest.txt"));
            // Only the signature changes; the manifest must be refused before anything, including
            // the game file, is written.
            File.WriteAllText(Path.Combine(Site, "manifest.sig"), Util.Sign(body, other[0], other[1]));
            string root = NewDir();
            UpdateResult r = Run(root, false);
            Assert.False(r.Ok);
            Assert.Equal(Lang.T("badsig"), r.Message);
            Assert.False(File.Exists(Path.Combine(root, Updater.GameFileName)));

            // The server is started again on the same Port in finally, since the other tests share
            // it.
            server.Close();
            try
            {
                r = Run(root, false);
                Assert.False(r.Ok);
                Assert.StartsWith(Lang.T("noconn"), r.Message);
            }
            finally { server = UpdateServer.Program.Serve(Site, Port); }
        }

        [Fact]
        public void ResumesAPartWithRangeAndReportsACorruptPak()
        {
            PublishGame("1");
            Manifest m = Manifest.Parse(File.ReadAllText(Path.Combine(Site, "manifest.txt")));
            ManifestEntry a = m.Files.Find(e => e.Path == @"data\a.dat");
            ManifestEntry b = m.Files.Find(e => e.Path == @"data\b.dat");
            string root = NewDir();
            // el .part tiene la primera mitad buena; en el servidor esa mitad queda en ceros,
            // asi que solo una descarga reanudada con Range da el archivo correcto
            string pak = Path.Combine(Site, "files", a.Hash + ".pak");
            byte[] packed = File.ReadAllBytes(pak);
            int half = packed.Length / 2;
            byte[] part = new byte[half];
            Array.Copy(packed, part, half);
            Put(root, Config.TmpDirName + "\\" + a.Hash + ".part", part);
            // un .part completo que no es gzip se descarta y se baja de nuevo
            ManifestEntry exe = m.Files.Find(e => e.Path == @"system\L2.exe");
            // A part of exactly PackedSize counts as complete, yet it is random data, not gzip.
            Put(root, Config.TmpDirName + "\\" + exe.Hash + ".part", Bytes((int)exe.PackedSize));
            byte[] served = (byte[])packed.Clone();
            Array.Clear(served, 0, half);
            File.WriteAllBytes(pak, served);
            // un .pak cuyo contenido no es el de su hash
            using (var fs = File.Create(Path.Combine(Site, "files", b.Hash + ".pak")))
            using (var gz = new GZipStream(fs, CompressionMode.Compress))
                gz.Write(Bytes(1000), 0, 1000);

            UpdateResult r = Run(root, false);
            Assert.False(r.Ok);
            // Only b.dat fails; a.dat and the exe must still come out right.
            Assert.StartsWith(string.Format(Lang.T("someerrors"), 1), r.Message);
            Assert.Contains(@"data\b.dat: " + Lang.T("corrupt"), r.Message);
            // a.dat can match its hash only if the good first half from the part was kept and just
            // the rest was requested.
            Assert.Equal(a.Size, new FileInfo(Path.Combine(root, Util.Local(a.Path))).Length);
            Assert.Equal(a.Hash, Util.Sha256File(Path.Combine(root, Util.Local(a.Path)), null));
            Assert.Equal(exe.Hash, Util.Sha256File(Path.Combine(root, Util.Local(exe.Path)), null));
        }

        [Fact]
        public void PlayFindsTheGameExe()
        {
            string parent = NewDir(), root = Path.Combine(parent, "game");
            Assert.Null(Updater.GetGameExe(root));
            string known = Put(root, @"system\L2.exe", Bytes(10));
            Assert.Equal(known, Updater.GetGameExe(root));
            string own = Put(root, @"bin\Game.exe", Bytes(10));
            File.WriteAllText(Path.Combine(root, Updater.GameFileName), @"bin\Game.exe");
            Assert.Equal(own, Updater.GetGameExe(root));
            // una ruta insegura en el archivo del juego no sale de la carpeta
            Put(parent, "evil.exe", Bytes(10));
            // A path leaving root is ignored and the known system\L2.exe is used instead.
            File.WriteAllText(Path.Combine(root, Updater.GameFileName), @"..\evil.exe");
            Assert.Equal(known, Updater.GetGameExe(root));
        }
    }
}
