/*
 * Brings an install folder in line with a signed manifest. Run first fetches the manifest, trying
 * each base URL until its RSA signature checks out. It may then replace the running launcher and
 * relaunch it, deletes the listed files, and finds which files are missing or differ by size, a
 * size-and-time hash cache, or fresh hashing. Worker threads then download each needed file
 * through DownloadTo, which resumes partial downloads with HTTP ranges, unpacks the gzip, checks
 * the SHA-256 and moves the result into place. FetchManifest must run before DownloadTo because it
 * sets the manifest and base URL fields. Worker threads share the cache dictionary, the download
 * counter and the error list, and the Cancel flag stops all of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.IO.Compression;

namespace BraraTix
{
    /// <summary>
    /// Outcome returned by Run, which reports failures here with Ok false and a message rather than
    /// throwing.
    /// </summary>
    public class UpdateResult
    {
        public bool Ok;
        public string Message = string.Empty;
        public bool RestartForSelfUpdate;   // se cambio el propio exe: relanzar y salir
        public int Downloaded;
        public string ManifestVersion = string.Empty;
    }

    /// <summary>
    /// Root must be set before Run. During downloads the callbacks are invoked from worker threads,
    /// so handlers must marshal to the UI themselves.
    /// </summary>
    public class Updater
    {
        public string Root;            // carpeta de instalacion
        public bool SelfUpdate = true;
        public bool Deep = false;      // re-verificar todo por hash aunque coincida el cache
        /// <summary>
        /// Read between files, in the hashing loop and after every network chunk. When set, Run
        /// ends with the "cancelled" message.
        /// </summary>
        public volatile bool Cancel;

        /// <summary>
        /// Both callbacks default to empty delegates, so the code calls them without null checks.
        /// </summary>
        public Action<string> OnStatus = delegate { };
        /// <summary>
        /// The byte count can move backwards, because DownloadTo subtracts bytes it had counted
        /// when a file is restarted or rejected.
        /// </summary>
        public Action<long, long, bool> OnProgress = delegate { }; // bytes, total, fase bajada?

        /// <summary>
        /// Set by FetchManifest to the first server whose signed manifest was accepted. DownloadTo
        /// uses it for its first two attempts.
        /// </summary>
        private string baseUrl;
        private Manifest manifest;
        /// <summary>
        /// Keys compare without regard to case, to match Windows paths. Worker threads lock this
        /// dictionary to update it concurrently.
        /// </summary>
        private Dictionary<string, CacheItem> cache = new Dictionary<string, CacheItem>(StringComparer.OrdinalIgnoreCase);

        static Updater()
        {
            // Enables TLS 1.0 to 1.2 for HTTPS. If the system rejects that combination, it falls
            // back to TLS 1.0 alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch
            {
                // Si el sistema no soporta TLS 1.1/1.2, se queda con TLS 1.0.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls; } catch { }
            }
            // Skips the 100-continue handshake. The higher connection limit lets the parallel
            // workers reach one host at the same time.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 16;
        }

        /// <summary>
        /// Waits up to 30 s for a response and up to 60 s per read. Decompression is off so the
        /// .pak bytes arrive as stored, because byte offsets must match for resuming and DownloadTo
        /// does its own gunzip.
        /// </summary>
        HttpWebRequest MakeRequest(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "BraraTixLauncher/1.0";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            req.AutomaticDecompression = DecompressionMethods.None;
            req.Proxy = WebRequest.DefaultWebProxy;
            req.KeepAlive = true;
            return req;
        }

        /// <summary>
        /// Used for the manifest and signature. It asks caches not to serve a stored copy, accepts
        /// compressed transfer and reads the whole body into memory. A failed HTTP status makes
        /// GetResponse throw.
        /// </summary>
        byte[] GetBytes(string url)
        {
            var req = MakeRequest(url);
            req.Headers["Cache-Control"] = "no-cache";
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var rs = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[1 << 16];
                int n;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Tries the base URLs in order and keeps the first whose manifest bytes pass Verify
        /// against the raw bytes before any parsing. If every server fails, a bad signature from
        /// any of them takes priority over a connection error. Example: HTTPS times out and HTTP
        /// returns a mismatched signature, so the error reported is "badsig".
        /// </summary>
        public Manifest FetchManifest()
        {
            Exception lastErr = null;
            bool sigMismatch = false;
            // One timestamp query string is shared by the manifest and its signature, so
            // intermediate caches are unlikely to return a stale pair.
            string cb = "?t=" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (string bu in Config.BaseUrls)
            {
                try
                {
                    byte[] mb = GetBytes(bu + "manifest.txt" + cb);
                    string sig = Encoding.ASCII.GetString(GetBytes(bu + "manifest.sig" + cb));
                    if (!Util.Verify(mb, sig, Config.PubN, Config.PubE))
                        throw new Exception(Lang.T("badsig"));
                    var m = Manifest.Parse(Encoding.UTF8.GetString(mb));
                    baseUrl = bu;
                    manifest = m;
                    return m;
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    // Bad signatures are recognised by comparing the message to the same localized
                    // text the throw above uses.
                    if (ex.Message == Lang.T("badsig")) sigMismatch = true;
                }
            }
            if (sigMismatch) throw new Exception(Lang.T("badsig"));
            throw new Exception(Lang.T("noconn") + (lastErr != null ? " (" + lastErr.Message + ")" : string.Empty));
        }

        // ----------------------------------------------------------------- cache

        string CachePath { get { return Path.Combine(Root, Config.CacheName); } }

        /// <summary>
        /// Lines that do not have exactly four fields are skipped. A parse error empties the whole
        /// cache, so every correctly sized file is hashed again.
        /// </summary>
        void LoadCache()
        {
            cache.Clear();
            try
            {
                if (!File.Exists(CachePath)) return;
                foreach (string ln in File.ReadAllLines(CachePath, Encoding.UTF8))
                {
                    string[] p = ln.Split('|');
                    if (p.Length != 4) continue;
                    cache[p[0]] = new CacheItem {
                        Size = long.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                        Ticks = long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                        Hash = p[3] };
                }
            }
            catch { cache.Clear(); }
        }

        /// <summary>
        /// The text is built under the lock, so worker threads calling Remember cannot change the
        /// dictionary while it is enumerated. Write failures are ignored, and the only effect is
        /// that files are hashed again next run.
        /// </summary>
        void SaveCache()
        {
            try
            {
                var sb = new StringBuilder();
                lock (cache)
                    foreach (var kv in cache)
                        sb.Append(kv.Key).Append('|').Append(kv.Value.Size).Append('|')
                          .Append(kv.Value.Ticks).Append('|').Append(kv.Value.Hash).Append('\n');
                WriteHiddenText(CachePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        // Escribe un archivo de texto como temporal y lo mueve encima, para que un corte
        // (corte de luz, disco lleno) no deje nunca el archivo a medio escribir.
        // Tambien lo oculta: son datos internos del lanzador, no tienen por que aparecer
        // en la carpeta del juego.
        static void WriteHiddenText(string path, string text, Encoding enc)
        {
            // Clears attributes such as read-only on the previous copy so the delete below is not
            // refused.
            if (File.Exists(path))
            {
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            }
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, enc);
            // File.Move will not overwrite an existing file, so the old copy is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            try { File.SetAttributes(path, FileAttributes.Hidden); } catch { }
        }

        /// <summary>
        /// Records the file's current size and write time with the given hash. For downloads that
        /// hash is the manifest hash, which DownloadTo has already checked. Errors are ignored, so
        /// the file is simply hashed again next time.
        /// </summary>
        void Remember(string rel, string full, string hash)
        {
            try
            {
                var fi = new FileInfo(full);
                lock (cache)
                    cache[rel] = new CacheItem { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Hash = hash };
            }
            catch { }
        }

        // ---------------------------------------------------------------- Run

        public UpdateResult Run()
        {
            var res = new UpdateResult();
            try
            {
                // Creates Root so later writes of the cache, game file and temp folder have a
                // folder to go in.
                Directory.CreateDirectory(Root);
                OnStatus(Lang.T("connecting"));
                // Sets manifest and baseUrl, which the self-update and DownloadTo rely on. A
                // failure throws into the generic catch below.
                FetchManifest();
                res.ManifestVersion = manifest.Version;

                // ---- 1) auto-actualizacion del lanzador ----
                if (SelfUpdate && manifest.LauncherHash.Length > 0)
                {
                    // Hashes the file of the running launcher. A match with the manifest hash
                    // means no swap is needed.
                    string me = System.Windows.Forms.Application.ExecutablePath;
                    string mine = Util.Sha256File(me, null);
                    if (!string.Equals(mine, manifest.LauncherHash, StringComparison.OrdinalIgnoreCase))
                    {
                        OnStatus(Lang.T("selfupdate"));
                        string newExe = me + ".new";
                        // The new launcher is checked against LauncherHash by DownloadTo before
                        // any swap, and no progress is reported for it.
                        DownloadTo(manifest.LauncherHash, manifest.LauncherPacked, manifest.LauncherSize, newExe, null);
                        // El exe en ejecucion NO se puede borrar, pero SI se puede renombrar en NTFS:
                        // se renombra el actual a .old, se mueve el nuevo a su sitio y se relanza.
                        SwapAndRelaunch(me, newExe);
                        // All other steps are skipped in this run; the caller is expected to exit
                        // so the relaunched copy can continue.
                        res.Ok = true; res.RestartForSelfUpdate = true;
                        return res;
                    }
                }

                // Loaded only after the self-update check, because a relaunch makes this work
                // unnecessary.
                LoadCache();

                // ---- 2) borrados ----
                foreach (string d in manifest.Deletes)
                {
                    try
                    {
                        // Delete paths were already checked by Manifest.Parse. Each failure is
                        // ignored so one locked file does not stop the others.
                        string local = Path.Combine(Root, Util.Local(d));
                        if (File.Exists(local)) File.Delete(local);
                    }
                    catch { }
                }

                // ---- 3) planificar archivos que faltan o difieren ----
                OnStatus(Deep ? Lang.T("verifydeep") : Lang.T("verify"));
                // need collects files to download. toHash collects files whose size matches but
                // that the cache cannot vouch for.
                var need = new List<ManifestEntry>();
                var toHash = new List<ManifestEntry>();
                foreach (ManifestEntry e in manifest.Files)
                {
                    string local = Path.Combine(Root, Util.Local(e.Path));
                    // A missing file is always downloaded, including KeepIfExists entries.
                    if (!File.Exists(local)) { need.Add(e); continue; }
                    if (e.Mode == EntryMode.KeepIfExists)
                        continue; // archivo de configuracion: si ya esta, no se toca
                    var fi = new FileInfo(local);
                    // A size mismatch is enough to download without hashing.
                    if (fi.Length != e.Size) { need.Add(e); continue; }
                    CacheItem ci;
                    // Trusts the cache only outside Deep mode and only when size and write time
                    // match the stored values exactly. Any later edit changes the write time and
                    // sends the file to toHash.
                    if (!Deep && cache.TryGetValue(e.Path, out ci) && ci.Size == fi.Length
                        && ci.Ticks == fi.LastWriteTimeUtc.Ticks)
                    {
                        // mismo tamano y misma fecha que cuando lo hasheamos: confiamos
                        if (!string.Equals(ci.Hash, e.Hash, StringComparison.OrdinalIgnoreCase)) need.Add(e);
                        continue;
                    }
                    // Everything else is hashed below.
                    toHash.Add(e);
                }

                // hashear lo pendiente, con progreso
                long hashTotal = 0, hashDone = 0;
                // Total size of the files to hash, so progress runs from 0 to hashTotal; for
                // example, 3 files of 100 MB give 300 MB.
                foreach (var e in toHash) hashTotal += e.Size;
                foreach (var e in toHash)
                {
                    if (Cancel) throw new OperationCanceledException();
                    string local = Path.Combine(Root, Util.Local(e.Path));
                    string h;
                    try
                    {
                        // The callback receives the size of each chunk, and the running sum is
                        // reported as hashing progress.
                        h = Util.Sha256File(local, delegate(long n) { hashDone += n; OnProgress(hashDone, hashTotal, false); });
                    }
                    catch { need.Add(e); continue; } // archivo en uso / inaccesible: se redescarga aparte
                    // The real hash is cached even when it is wrong. A later run with unchanged
                    // size and time then marks the file as needed without hashing it again.
                    Remember(e.Path, local, h);
                    if (!string.Equals(h, e.Hash, StringComparison.OrdinalIgnoreCase)) need.Add(e);
                }
                // Saved before downloading so the hashing work is kept even if the download fails.
                SaveCache();

                // dejar registrado donde esta el juego, incluso si no hay nada que bajar
                SaveGamePath(Root, manifest.GameExe);

                // With nothing to download, CleanTmp also removes partial downloads left from
                // earlier runs.
                if (need.Count == 0)
                {
                    CleanTmp();
                    res.Ok = true; res.Message = Lang.T("uptodate"); return res;
                }

                // ---- 4) descargar ----
                long dlTotal = 0, dlDone = 0, needBytes = 0, maxFile = 0;
                // dlTotal counts packed bytes for progress. needBytes counts unpacked bytes for
                // the space check, and maxFile is the largest packed file.
                foreach (var e in need) { dlTotal += e.PackedSize; needBytes += e.Size; maxFile = Math.Max(maxFile, e.PackedSize); }
                // comprobacion de espacio: archivos finales + un .pak mas grande (en tmp) + margen
                try
                {
                    var dri = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root)));
                    // Room is needed for every final file, the largest .pak kept in the temp
                    // folder, and 64 MB extra. Example: 300 MB of files and a 100 MB largest .pak
                    // require 464 MB.
                    long spaceNeeded = needBytes + maxFile + (64L << 20);
                    if (dri.AvailableFreeSpace < spaceNeeded)
                        throw new Exception(string.Format(Lang.T("nospace"), Fmt.MB(spaceNeeded)));
                }
                catch (ArgumentException) { }
                // If DriveInfo rejects the root, the space check is skipped. The "nospace" error
                // is not an ArgumentException, so it reaches the outer catch.
                OnStatus(string.Format(Lang.T("downloading"), need.Count, Fmt.MB(dlTotal)));

                // Shared work list. Each worker takes one entry at a time under its lock.
                var queue = new Queue<ManifestEntry>(need);
                var errors = new List<string>();
                // Never more threads than files; for example, 2 files start 2 workers.
                int workers = Math.Min(Config.Workers, need.Count);
                var threads = new List<Thread>();
                for (int w = 0; w < workers; w++)
                {
                    // Each worker pulls entries until the queue is empty or Cancel is set. A
                    // failed file is added to errors and the worker moves on, so one bad file does
                    // not stop the rest.
                    var t = new Thread(delegate()
                    {
                        while (true)
                        {
                            ManifestEntry e;
                            lock (queue) { if (queue.Count == 0 || Cancel) return; e = queue.Dequeue(); }
                            string local = Path.Combine(Root, Util.Local(e.Path));
                            try
                            {
                                DownloadTo(e.Hash, e.PackedSize, e.Size, local,
                                    delegate(long n) { long d = Interlocked.Add(ref dlDone, n); OnProgress(d, dlTotal, true); });
                                Remember(e.Path, local, e.Hash);
                            }
                            catch (Exception ex) { lock (errors) errors.Add(e.Path + ": " + ex.Message); }
                        }
                    });
                    // Background threads do not keep the process alive if the program exits during
                    // downloads.
                    t.IsBackground = true;
                    t.Start();
                    threads.Add(t);
                }
                // Waits for every worker before saving, so the cache includes each file downloaded
                // in this run even when others failed.
                foreach (var t in threads) t.Join();
                SaveCache();
                // Cancel is checked after the join and the save, so completed downloads are
                // already recorded.
                if (Cancel) throw new OperationCanceledException();
                if (errors.Count > 0)
                {
                    res.Ok = false;
                    // The message gives the error count and at most the first 5 error lines.
                    res.Message = string.Format(Lang.T("someerrors"), errors.Count) + "\n" + string.Join("\n", errors.GetRange(0, Math.Min(5, errors.Count)).ToArray());
                    return res;
                }
                // Temp files are removed only on full success, so failed files keep their .part
                // data for resuming next run.
                CleanTmp();
                res.Ok = true; res.Downloaded = need.Count;
                res.Message = string.Format(Lang.T("updated"), need.Count);
                return res;
            }
            catch (OperationCanceledException)
            {
                res.Ok = false; res.Message = Lang.T("cancelled"); return res;
            }
            catch (Exception ex)
            {
                res.Ok = false; res.Message = ex.Message; return res;
            }
        }

        /// <summary>
        /// Holds the .part downloads, named by content hash, and is deleted whole by CleanTmp.
        /// </summary>
        string TmpDir { get { return Path.Combine(Root, Config.TmpDirName); } }

        // --------------------------------------- archivo del juego, siempre al día

        public const string GameFileName = "BraraTixLauncher.game";

        // Rutas conocidas del ejecutable, por si falta el archivo del juego.
        public static readonly string[] KnownGameExes =
        {
            @"System braraTix\L2.exe",
            @"system\L2.exe"
        };

        /// <summary>
        /// Stores the manifest's relative game path in a hidden file. Errors are ignored, and
        /// GetGameExe then falls back to the known paths.
        /// </summary>
        static void SaveGamePath(string root, string gameExe)
        {
            try
            {
                string file = Path.Combine(root, GameFileName);
                WriteHiddenText(file, gameExe, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        // Devuelve la ruta completa del ejecutable del juego, o null si no esta.
        // La fuente de verdad es el archivo que deja el manifiesto en cada update.
        public static string GetGameExe(string root)
        {
            try
            {
                // The stored path is used only if it passes the relative-path check and the file
                // exists. Otherwise the known paths are tried.
                string file = Path.Combine(root, GameFileName);
                if (File.Exists(file))
                {
                    string rel = File.ReadAllText(file, Encoding.UTF8).Trim();
                    if (Util.IsSafeRelativePath(rel) && File.Exists(Path.Combine(root, Util.Local(rel))))
                        return Path.Combine(root, Util.Local(rel));
                }
            }
            catch { }
            // Checked in array order; the first existing file wins, and null means none was found.
            foreach (string k in KnownGameExes)
            {
                string p = Path.Combine(root, Util.Local(k));
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Removes every partial download too, and ignores errors such as a file still open.
        /// </summary>
        void CleanTmp()
        {
            try { if (Directory.Exists(TmpDir)) Directory.Delete(TmpDir, true); } catch { }
        }

        // Descarga y reanuda con Range, verifica SHA del archivo final y lo mueve a su sitio.
        void DownloadTo(string hash, long packedSize, long size, string target, Action<long> progress)
        {
            // Makes sure the temp folder exists and tries to hide it; an attribute error does not
            // stop the download.
            Directory.CreateDirectory(TmpDir);
            try { File.SetAttributes(TmpDir, FileAttributes.Hidden | FileAttributes.Directory); } catch { }
            // Named by content hash, so an interrupted download of the same content resumes on a
            // later run.
            string part = Path.Combine(TmpDir, hash + ".part");
            Exception lastErr = null;
            long counted = 0;  // bytes de este archivo ya sumados al progreso en esta llamada
            // At most four attempts. Each failure except a locked file or missing permission leads
            // to a wait and another try.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                if (Cancel) throw new OperationCanceledException();
                // Attempts 0 and 1 use the server that served the manifest. Attempts 2 and 3 use
                // BaseUrls[attempt % length], so with two URLs they use index 0 and then index 1,
                // and with a single URL index 0 both times.
                string url = (attempt < 2 ? baseUrl : Config.BaseUrls[attempt % Config.BaseUrls.Length]) + "files/" + hash + ".pak";
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A .part larger than the packed size cannot be a prefix of this file, so it is
                // discarded and the download starts over.
                if (have > packedSize) { File.Delete(part); have = 0; }
                try
                {
                    // When the .part is already complete, the network step is skipped and only the
                    // unpack-and-check below runs.
                    if (have < packedSize)
                    {
                        var req = MakeRequest(url);
                        // Asks for the bytes from offset have to the end of the file.
                        if (have > 0) req.AddRange(have);
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            bool resumed = resp.StatusCode == HttpStatusCode.PartialContent;
                            // A server that ignores Range sends the whole file, so the bytes
                            // counted so far are subtracted and the part file is overwritten from
                            // the start.
                            if (have > 0 && !resumed) { if (progress != null) progress(-counted); counted = 0; have = 0; }
                            // A resumed response is appended to the existing data. Otherwise the
                            // part file is created or truncated.
                            using (var rs = resp.GetResponseStream())
                            using (var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                       FileAccess.Write, FileShare.None, 1 << 16))
                            {
                                var buf = new byte[1 << 16];
                                int n;
                                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                                {
                                    // On cancel inside the loop, the bytes written so far stay in
                                    // the .part file for a later resume.
                                    if (Cancel) throw new OperationCanceledException();
                                    fs.Write(buf, 0, n);
                                    if (progress != null) progress(n);
                                    counted += n;
                                }
                            }
                        }
                    }
                    // descomprimir gzip y verificar sha
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Unpacked beside the target so the final move stays within the same folder.
                    string decompressed = target + ".lethaltmp";
                    string dh;
                    // Hashes each unpacked chunk as it is written, so the output does not have to
                    // be read a second time.
                    using (var sha = new SHA256Managed())
                    {
                        try
                        {
                            using (var fin = new FileStream(part, FileMode.Open, FileAccess.Read))
                            using (var gz = new GZipStream(fin, CompressionMode.Decompress))
                            using (var fout = new FileStream(decompressed, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                            {
                                var buf = new byte[1 << 16];
                                int n;
                                while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                                {
                                    sha.TransformBlock(buf, 0, n, null, 0);
                                    fout.Write(buf, 0, n);
                                }
                                // Finishing with an empty final block is needed before sha.Hash
                                // can be read.
                                sha.TransformFinalBlock(buf, 0, 0);
                            }
                            dh = Util.Hex(sha.Hash);
                        }
                        // gzip no valido (Mono da IOException de System.IO.Compression): como un hash distinto
                        catch (Exception ex) when (ex is InvalidDataException || ex.TargetSite != null
                            && ex.TargetSite.DeclaringType.Namespace == typeof(GZipStream).Namespace) { dh = null; }
                    }
                    // A hash mismatch or invalid gzip throws away the part file, since keeping it
                    // would fail the same way on every retry.
                    if (!string.Equals(dh, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(decompressed); } catch { }
                        try { File.Delete(part); } catch { }
                        // Takes back the bytes this call had added to progress, so the retry's
                        // bytes are not counted twice.
                        if (progress != null) progress(-counted);
                        counted = 0;
                        throw new Exception(Lang.T("corrupt"));
                    }
                    try
                    {
                        // Clears read-only and deletes the old file first, because File.Move will
                        // not overwrite it.
                        if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                        File.Move(decompressed, target);
                    }
                    catch (IOException) { try { File.Delete(decompressed); } catch { } throw new Exception(Lang.T("locked")); }
                    catch (UnauthorizedAccessException) { try { File.Delete(decompressed); } catch { } throw new Exception(Lang.T("noperm")); }
                    // The .part is removed only after the target is in place, and a failure to
                    // delete it is ignored.
                    try { File.Delete(part); } catch { }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    lastErr = ex;
                    // A locked file or a permission error is rethrown at once. Other errors wait
                    // 1, 2, 3 and then 4 seconds before the next attempt.
                    if (ex.Message == Lang.T("locked") || ex.Message == Lang.T("noperm")) throw;  // bloqueado/sin permiso: no reintentar
                    Thread.Sleep(1000 * (attempt + 1));
                }
            }
            // Reports the error from the last attempt.
            throw lastErr ?? new Exception("download failed");
        }

        // ------------------------------------------------- auto-actualizacion

        static void SwapAndRelaunch(string exe, string newExe)
        {
            // 1) renombrar el exe actual (en marcha) a .old, EN EL MISMO ORDEN:
            string oldPath = exe + ".old";
            // Any earlier .old is removed first because File.Move fails when the destination
            // exists.
            try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
            // Renaming the running executable frees its name for the new file.
            File.Move(exe, oldPath);
            // 2) poner el nuevo en su lugar y relanzar el launcher
            try { File.Move(newExe, exe); } catch { File.Move(oldPath, exe); throw; }
            // Starts the new launcher while this process is still running. Run then returns with
            // RestartForSelfUpdate set so the caller can exit.
            var psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            // The new executable is started through the shell, in its own folder as working
            // directory.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        /// <summary>
        /// Deletes the .old file left by SwapAndRelaunch. It makes up to 10 attempts, waiting 300
        /// ms after each failure, about 3 s in all, and gives up silently if the file stays locked.
        /// </summary>
        public static void CleanOldLauncher()
        {
            try
            {
                string me = System.Windows.Forms.Application.ExecutablePath;
                string old = me + ".old";
                // puede estar aun bloqueado por el proceso que lo acaba de relanzar:
                for (int i = 0; i < 10 && File.Exists(old); i++)
                {
                    try { File.Delete(old); } catch { Thread.Sleep(300); }
                }
            }
            catch { }
        }
    }
}
