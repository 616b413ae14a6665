/*
 * Defines the plain-text update manifest and converts it between text and objects, and provides
 * helpers shared by the launcher: path checks, hex conversion, SHA-256 of files and buffers, and
 * RSA signing and checking over PKCS#1 v1.5-style blocks built with BigInteger. Manifest.Parse
 * passes every file and delete path through Util.IsSafeRelativePath, so parsed entries hold only
 * relative paths without a drive, a leading slash or '..'. Sign and Verify both take the key
 * length in bytes from the modulus hex and build the same padded block from the SHA-256 of the
 * data, so a signature made with the matching private exponent passes Verify. Config holds the
 * public key, the server list and file names, and environment variables can replace some of them
 * when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace BraraTix
{
    // ---------------------------------------------------------------- Manifiesto

    public class ManifestEntry
    {
        public string Path;       // relativo al root, barras invertidas
        public long Size;         // tamano real del archivo descomprimido
        public string Hash;       // sha256 del archivo descomprimido (hex)
        public long PackedSize;   // tamano del .pak en el CDN
        // KeepIfExists: si el archivo ya existe se respeta (no se sobrescribe).
        public EntryMode Mode;
    }

    /// <summary>
    /// When the text has no line for a field, that field keeps its default, so Serialize and Parse
    /// round-trip a manifest that has no launcher line.
    /// </summary>
    public class Manifest
    {
        /// <summary>
        /// Parse rejects any text whose first line, after carriage returns are stripped, differs
        /// from this exact string.
        /// </summary>
        public const string Magic = "#BRARATIX-MANIFEST 1";
        public string Version = string.Empty;
        public string GameExe = @"system\L2.exe";
        public string LauncherHash = string.Empty;       // hash del .exe del lanzador; vacio = sin auto-update
        public long LauncherSize = 0;
        public long LauncherPacked = 0;
        public List<ManifestEntry> Files = new List<ManifestEntry>();
        public List<string> Deletes = new List<string>();

        /// <summary>
        /// Writes one '\n'-terminated line per item in this order: header, version, game path, an
        /// optional launcher line, one F line per file (path, size, hash, packed size, K or R) and
        /// one D line per delete, with fields joined by '|'.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            sb.Append("version=").Append(Version).Append('\n');
            sb.Append("game=").Append(GameExe).Append('\n');
            // An empty LauncherHash leaves the launcher line out, and Parse then keeps the empty
            // default.
            if (LauncherHash.Length > 0)
                sb.Append("launcher=").Append(LauncherHash).Append('|').Append(LauncherSize).Append('|').Append(LauncherPacked).Append('\n');
            foreach (var f in Files)
                sb.Append("F|").Append(f.Path).Append('|')
                  .Append(f.Size).Append('|').Append(f.Hash).Append('|')
                  .Append(f.PackedSize).Append('|').Append(f.Mode == EntryMode.KeepIfExists ? "K" : "R").Append('\n');
            foreach (var d in Deletes)
                sb.Append("D|").Append(d).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Carriage returns are removed first, so LF and CRLF text parse the same. Blank and
        /// unrecognised lines are skipped, and a later version or game line overwrites an earlier
        /// one. A missing field or a non-numeric size makes the indexer or long.Parse throw, so the
        /// whole parse fails.
        /// </summary>
        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            if (lines.Length == 0 || lines[0] != Magic)
                throw new Exception("Manifest invalido");
            for (int i = 1; i < lines.Length; i++)
            {
                string ln = lines[i];
                if (ln.Length == 0) continue;
                if (ln.StartsWith("version=")) m.Version = ln.Substring(8);
                else if (ln.StartsWith("game=")) m.GameExe = ln.Substring(5);
                else if (ln.StartsWith("launcher="))
                {
                    // Example: "launcher=abc|1024|512" gives hash abc, size 1024 and packed size
                    // 512.
                    string[] p = ln.Substring(9).Split('|');
                    m.LauncherHash = p[0];
                    m.LauncherSize = long.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                    m.LauncherPacked = long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (ln.StartsWith("F|"))
                {
                    // The split keeps the leading "F" at index 0, so fields start at index 1, and
                    // a line with fewer than six parts throws when p[5] is read.
                    string[] p = ln.Split('|');
                    var e = new ManifestEntry();
                    e.Path = p[1];
                    e.Size = long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                    e.Hash = p[3];
                    e.PackedSize = long.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture);
                    // Any mode letter other than K means Required.
                    e.Mode = (p[5] == "K") ? EntryMode.KeepIfExists : EntryMode.Required;
                    // One unsafe path rejects the whole manifest; the entry is not just skipped.
                    if (!Util.IsSafeRelativePath(e.Path)) throw new Exception("Ruta insegura en manifest: " + e.Path);
                    m.Files.Add(e);
                }
                else if (ln.StartsWith("D|"))
                {
                    // Everything after "D|" is taken as the path, so a '|' inside it stays part of
                    // the name.
                    string d = ln.Substring(2);
                    if (!Util.IsSafeRelativePath(d)) throw new Exception("Ruta insegura en manifest: " + d);
                    m.Deletes.Add(d);
                }
            }
            return m;
        }
    }

    // ---------------------------------------------------------------- Util

    public static class Util
    {
        // Rutas relativas seguras: nada de rutas absolutas, unidades ni '..'.
        public static bool IsSafeRelativePath(string p)
        {
            // Rejects null and empty strings. It also rejects any ".." substring, even inside a
            // name such as "a..b", any colon (which rules out drive letters), and a leading slash
            // of either kind.
            if (string.IsNullOrEmpty(p)) return false;
            if (p.Contains("..") || p.Contains(":") || p.StartsWith("\\") || p.StartsWith("/")) return false;
            if (p.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Manifest paths use backslashes. This converts them to the running platform's separator
        /// before they are combined with a root folder.
        /// </summary>
        public static string Local(string rel)
        {
            return rel.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Reverses Local, turning platform separators back into the backslashes used in the
        /// manifest.
        /// </summary>
        public static string Portable(string rel)
        {
            return rel.Replace(Path.DirectorySeparatorChar, '\\');
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff". Manifest
        /// hashes are compared to this output without regard to case.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] FromHex(string h)
        {
            // An odd-length string gets a leading zero, so "abc" reads as 0x0a 0xbc. Any non-hex
            // character makes byte.Parse throw.
            if (h.Length % 2 == 1) h = "0" + h;
            var r = new byte[h.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = byte.Parse(h.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            return r;
        }

        // SHA256 con progreso, leyendo de a 1 MB.
        public static string Sha256File(string path, Action<long> progress)
        {
            // Reads in 1 MB chunks and reports each chunk's byte count, not a running total, so
            // callers add them up. FileShare.ReadWrite lets the file be read while another process
            // has it open for writing.
            using (var sha = new SHA256Managed())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (progress != null) progress(n);
                }
                // The final block must be finished, here with zero bytes, before sha.Hash can be
                // read.
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static byte[] Sha256(byte[] data)
        {
            using (var sha = new SHA256Managed()) return sha.ComputeHash(data);
        }

        // --- BigInt en base hex --- (BigInteger rechaza bytes con bit de signo)

        public static BigInteger BigFromHex(string hex)
        {
            return BigFromBytesBE(FromHex(hex));
        }

        public static BigInteger BigFromBytesBE(byte[] be)
        {
            // The extra zero at the end of the little-endian array is the most significant byte,
            // so the result is never negative. Example: big-endian {0xFF} becomes {0xFF, 0x00},
            // which is 255 rather than -1.
            var le = new byte[be.Length + 1]; // plus cero a la izquierda
            for (int i = 0; i < be.Length; i++) le[i] = be[be.Length - 1 - i];
            return new BigInteger(le);
        }

        public static byte[] BigToBytesBE(BigInteger v, int len)
        {
            // ToByteArray is little-endian and may add a zero sign byte. Copying at most len bytes
            // from the low end drops that byte and leaves leading zeros when the value is short,
            // so 255 with len 2 gives {0x00, 0xFF}.
            byte[] le = v.ToByteArray();
            var be = new byte[len];
            for (int i = 0; i < len && i < le.Length; i++) be[len - 1 - i] = le[i];
            return be;
        }

        /// <summary>
        /// Fixed bytes placed between the 0x00 separator and the hash in every block built by
        /// Pkcs1Block.
        /// </summary>
        static readonly byte[] Sha256Prefix = {
            0x30,0x31,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x01,0x05,0x00,0x04,0x20
        };

        /// <summary>
        /// Builds a k-byte block: 00 01, then 0xFF padding, 00, the prefix and the hash. With k =
        /// 256 and a 32-byte hash, tLen = 51 and psLen = 202, so the prefix starts at offset 205
        /// and the hash fills 224 to 255. k must be larger than tLen + 3, or psLen goes negative
        /// and the copies fail.
        /// </summary>
        static byte[] Pkcs1Block(byte[] hash, int k)
        {
            var block = new byte[k];
            block[0] = 0x00; block[1] = 0x01;
            int tLen = Sha256Prefix.Length + hash.Length;
            int psLen = k - tLen - 3;
            for (int i = 0; i < psLen; i++) block[2 + i] = 0xff;
            block[2 + psLen] = 0x00;
            Buffer.BlockCopy(Sha256Prefix, 0, block, 3 + psLen, Sha256Prefix.Length);
            Buffer.BlockCopy(hash, 0, block, 3 + psLen + Sha256Prefix.Length, hash.Length);
            return block;
        }

        public static string Sign(byte[] data, string nHex, string dHex)
        {
            BigInteger n = BigFromHex(nHex);
            BigInteger d = BigFromHex(dHex);
            // k is the modulus length in bytes, counted from its hex digits with leading zeros
            // ignored. For example, 512 digits give 256 and 3 digits give 2.
            int k = (nHex.TrimStart('0').Length + 1) / 2;
            byte[] block = Pkcs1Block(Sha256(data), k);
            // Computes s = m^d mod n and pads it to exactly k bytes, so Verify's length check
            // accepts it.
            BigInteger s = BigInteger.ModPow(BigFromBytesBE(block), d, n);
            return Convert.ToBase64String(BigToBytesBE(s, k));
        }

        /// <summary>
        /// Returns false instead of throwing on bad base64, bad hex or any other error. The
        /// signature must be exactly k bytes long and numerically below n, and s^e mod n must equal
        /// the block Pkcs1Block builds for the data.
        /// </summary>
        public static bool Verify(byte[] data, string sigB64, string nHex, string eHex)
        {
            try
            {
                BigInteger n = BigFromHex(nHex);
                BigInteger e = BigFromHex(eHex);
                int k = (nHex.TrimStart('0').Length + 1) / 2;
                byte[] sig = Convert.FromBase64String(sigB64.Trim());
                if (sig.Length != k) return false;
                BigInteger s = BigFromBytesBE(sig);
                if (s >= n) return false;
                byte[] rec = BigToBytesBE(BigInteger.ModPow(s, e, n), k);
                byte[] exp = Pkcs1Block(Sha256(data), k);
                if (rec.Length != exp.Length) return false;
                int diff = 0;
                // OR-ing the XOR of every byte pair makes the loop run the full length, wherever
                // the first difference is.
                for (int i = 0; i < rec.Length; i++) diff |= rec[i] ^ exp[i];
                return diff == 0;
            }
            catch { return false; }
        }
    }

    public static class Fmt
    {
        /// <summary>
        /// Uses binary units. 1536 bytes gives (1536 + 1023) / 1024 = "2 KB", 0 bytes is raised to
        /// "1 KB", 1572864 bytes gives "1.5 MB", and 2^30 bytes or more gives two decimals in GB.
        /// </summary>
        public static string MB(long bytes)
        {
            if (bytes >= (1L << 30)) return (bytes / 1073741824.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            if (bytes >= (1L << 20)) return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            return Math.Max(1L, (bytes + 1023) / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB";
        }
    }

    /// <summary>
    /// Holds the public verification key, the server list, the launcher's file names and the worker
    /// count. The static constructor may replace some of these defaults on first use.
    /// </summary>
    public static class Config
    {
        // Clave publica RSA 2048 (e=65537) - la privada no va aqui.
        public static readonly string PubN = "d36ba25b6ffe7494ae7590400a01e36254f1cc4f56a3749ebe6eb071ac3e028606a9a456a5b8b516e9262136b5735ce6b72e30b3a9fd0966e7466af4622bbcfbc33cad86742b8bd4e7f7e14efb22e19ae63fde1f289a19e22c0b366684237f4f0afd8985775ea5d7828f3d0a1ca190db378c7418352b67be5c18d825f7a9dcd5862d10348e08a2a12952f82d6b84d38a2e76fc7609a4b4eb297105a1b11b08820093b5bb81ebec78d001cd46e3d880de9c352f34ad5d8129457266e7c17ab478c61ff5a7580f5f6aee61512efc932f2674c2d2cdc19f5957670ec1281c775c4354eb4fc6f618d0434cb14671b41e8afc5b349b965509ab30a8d66b9630a6938b";
        public const string PubE = "10001";

        // Orden de preferencia; el cliente prueba hasta que uno funcione y se queda con ese.
        // HTTP queda de respaldo: el manifiesto y cada archivo se validan con SHA-256 + RSA,
        // asi que no se pueden falsificar aunque el trafico se intercepte.
        public static readonly string[] BaseUrls =
        {
            "https://updates.example/updater/",
            "http://updates.example/updater/"
        };

        // LAUNCHER_URL (unico servidor) y LAUNCHER_PUBN (otra clave publica) reemplazan los de arriba.
        static Config()
        {
            // A non-empty LAUNCHER_URL replaces the whole list with that one server. LAUNCHER_PUBN
            // replaces only the modulus, and the exponent PubE stays the same.
            string url = Environment.GetEnvironmentVariable("LAUNCHER_URL");
            if (!string.IsNullOrEmpty(url)) BaseUrls = new[] { url };
            PubN = Environment.GetEnvironmentVariable("LAUNCHER_PUBN") ?? PubN;
        }

        public const string LauncherExeName = "BraraTix Launcher.exe";
        public const string CacheName = "BraraTixLauncher.cache";
        public const string TmpDirName = "BraraTixUpdate";
        /// <summary>
        /// Upper limit on download threads. Run starts fewer when fewer files need downloading.
        /// </summary>
        public const int Workers = 4;
    }

    /// <summary>
    /// One entry of the hash cache, keyed by manifest path. Its Hash is trusted only while the
    /// file's current Size and Ticks still match.
    /// </summary>
    public class CacheItem
    {
        public long Size;
        public long Ticks;  // LastWriteTimeUtc.Ticks
        public string Hash;
    }
}
