/*
 * Unit tests for the shared rules the launcher depends on: manifest parsing and serializing, RSA
 * signing and checking, relative-path safety, size formatting and language lookup. Each test calls
 * the static BraraTix helpers directly with fixed inputs, except the signature test, which makes a
 * fresh key. The language test changes the thread's UI culture and reinitialises Lang, then
 * restores both.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BraraTix;
using Xunit;

// Lang y Config son estado global: las pruebas no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraraTix.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// A fresh RSA key pair as hex modulus and private exponent, the form Util.Sign takes.
        /// </summary>
        public static string[] NewKey()
        {
            // Verify is given the public exponent as hex 10001, which is 65537, the exponent
            // RSACryptoServiceProvider generates by default.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                RSAParameters p = rsa.ExportParameters(true);
                return new[] { Util.Hex(p.Modulus), Util.Hex(p.D) };
            }
        }

        /// <summary>
        /// The round trip compares Serialize against this exact text, so line order, backslash
        /// paths and the final newline must all be reproduced.
        /// </summary>
        const string Sample = Manifest.Magic + "\nversion=7\ngame=system\\L2.exe\nlauncher=abc|10|8\n"
            + "F|system\\L2.exe|100|aa11|60|R\nF|system\\Option.ini|5|bb22|4|K\nD|old\\gone.dat\n";

        [Fact]
        public void ManifestSerializeParseRoundTrip()
        {
            Manifest m = Manifest.Parse(Sample);
            Assert.Equal("7", m.Version);
            Assert.Equal(8, m.LauncherPacked);
            Assert.Equal(EntryMode.Required, m.Files[0].Mode);
            Assert.Equal(EntryMode.KeepIfExists, m.Files[1].Mode);
            Assert.Equal(60, m.Files[0].PackedSize);
            Assert.Equal(new[] { @"old\gone.dat" }, m.Deletes);
            Assert.Equal(Sample, m.Serialize());
            // CRLF guardado en Windows se lee igual
            Assert.Equal(Sample, Manifest.Parse(Sample.Replace("\n", "\r\n")).Serialize());
        }

        /// <summary>
        /// The cases in order are a wrong magic line, an F line with no mode, a non-numeric size, a
        /// launcher line with two fields, a parent-folder path and an absolute delete path.
        /// </summary>
        [Theory]
        [InlineData("#OTHER 1\nversion=1\n")]
        [InlineData(Manifest.Magic + "\nF|a.dat|1|aa|1\n")]
        [InlineData(Manifest.Magic + "\nF|a.dat|x|aa|1|R\n")]
        [InlineData(Manifest.Magic + "\nlauncher=abc|10\n")]
        [InlineData(Manifest.Magic + "\nF|..\\evil.exe|1|aa|1|R\n")]
        [InlineData(Manifest.Magic + "\nD|C:\\Windows\\evil.dll\n")]
        public void ManifestParseRefuses(string text)
        {
            Assert.ThrowsAny<Exception>(() => Manifest.Parse(text));
        }

        [Fact]
        public void SignThenVerifyAndRefusals()
        {
            string[] key = NewKey();
            byte[] body = Encoding.UTF8.GetBytes(Sample);
            string sig = Util.Sign(body, key[0], key[1]);
            Assert.True(Util.Verify(body, sig, key[0], "10001"));
            // Appending one entry changes the body, and dropping the first signature byte or
            // passing text that is not base64 must give false rather than throw.
            Assert.False(Util.Verify(Encoding.UTF8.GetBytes(Sample + "F|x|1|aa|1|R\n"), sig, key[0], "10001"));
            byte[] raw = Convert.FromBase64String(sig);
            Assert.False(Util.Verify(body, Convert.ToBase64String(raw, 1, raw.Length - 1), key[0], "10001"));
            Assert.False(Util.Verify(body, "not base64!", key[0], "10001"));
        }

        [Theory]
        [InlineData(@"system\L2.exe", true)]
        [InlineData(@"a..b\c.dat", false)]
        [InlineData(@"C:\c.dat", false)]
        [InlineData(@"\c.dat", false)]
        [InlineData("/c.dat", false)]
        [InlineData(null, false)]
        [InlineData("a\0b", false)]
        public void SafeRelativePath(string path, bool safe)
        {
            Assert.Equal(safe, Util.IsSafeRelativePath(path));
        }

        /// <summary>
        /// The expected texts round up to whole KB below 1 MB (0 gives 1 KB, 1025 gives 2 KB), then
        /// use one decimal for MB and two for GB.
        /// </summary>
        [Theory]
        [InlineData(0L, "1 KB")]
        [InlineData(1025L, "2 KB")]
        [InlineData((1L << 20) - 1, "1024 KB")]
        [InlineData(1L << 20, "1.0 MB")]
        [InlineData((1L << 30) - 1, "1024.0 MB")]
        [InlineData(1L << 30, "1.00 GB")]
        public void FmtMBUnitEdges(long bytes, string text)
        {
            Assert.Equal(text, Fmt.MB(bytes));
        }

        [Fact]
        public void LangUnknownKeyAndColumns()
        {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Assert.Equal("nokey", Lang.T("nokey"));
                // The test expects fr-FR to fall back to the Spanish column.
                foreach (string[] c in new[] { new[] { "pt-BR", "JOGAR" }, new[] { "en-GB", "PLAY" }, new[] { "fr-FR", "JUGAR" }, new[] { "es-AR", "JUGAR" } })
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(c[0]);
                    Lang.Init();
                    Assert.Equal(c[1], Lang.T("play"));
                }
            }
            finally
            {
                // The culture is restored and Lang reinitialised, so later tests see the original
                // language.
                Thread.CurrentThread.CurrentUICulture = before;
                Lang.Init();
            }
        }
    }
}
