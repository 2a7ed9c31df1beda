using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace JalsaNex.Tests
{
    public class MarketTests
    {
        /// <summary>
        /// The bytes served as a download or picture, and whose SHA-256 and size of 5 form the pin.
        /// </summary>
        static readonly byte[] Zip = { 1, 2, 3, 4, 5 };

        /// <summary>A list of the entries given, written with ' for ".</summary>
        static List<MarketMod> Parse(List<string> skipped, params string[] entries)
        {
            // Entries are written with single quotes to avoid escaping; every one becomes a double
            // quote, so entries here cannot hold an apostrophe.
            return Market.Parse(("{'mods':[" + string.Join(",", entries) + "]}").Replace('\'', '"'), skipped);
        }

        [Fact]
        public void AnEntryWithoutADownloadNeedsAnAllowedPage()
        {
            List<string> skipped = new List<string>();
            // The https page makes the first entry a page-only mod; the http page leaves the
            // second with nothing allowed, so it goes to skipped.
            List<MarketMod> mods = Market.Parse("{\"mods\":[" +
                "{\"id\":\"paged\",\"name\":\"Paged\",\"page\":\"https://mods.example/paged\"}," +
                "{\"id\":\"plain\",\"name\":\"Plain\",\"page\":\"http://mods.example/plain\"}]}", skipped);
            Assert.Equal("paged", Assert.Single(mods).Id);
            Assert.Single(skipped);
        }

        [Fact]
        public void TheListIsFetchedAndItsModDownloadedToThePin()
        {
            string list = null;
            // The answer reads list when each request arrives, so it can be filled in after the
            // server's address is known.
            using (Loopback server = new Loopback(c => Loopback.Send(c, 200,
                c.Request.Url.AbsolutePath == "/mods.json" ? Encoding.UTF8.GetBytes("\uFEFF" + list) : Zip)))
            {
                // The list's hash is upper case and the list starts with a byte order mark.
                list = "{\"mods\":[{\"id\":\"night\",\"name\":\"Night\",\"version\":\"1.0\",\"download\":{\"url\":\"" + server.Address
                    + "night.zip\",\"sha256\":\"" + GraphicsFix.Sha256(Zip).ToUpperInvariant() + "\",\"size\":5}}]}";
                // FetchList must cope with the byte order mark and Parse with the upper-case hash.
                MarketMod mod = Assert.Single(Market.Parse(Market.FetchList(server.Address + "mods.json"), new List<string>()));
                long done = 0;
                // The callback gets the bytes so far and the total; its last call must report all
                // 5 bytes, and the returned path holds the file.
                string zip = Market.Download(mod, Temp.Folder(), (got, total) => done = got);
                Assert.Equal(Zip, File.ReadAllBytes(zip));
                Assert.Equal(5, done);
            }
        }

        [Fact]
        public void WhatIsNotAModListIsRefused()
        {
            // These are refused as a whole: no mods key, mods that is not an array, format 2, and
            // an http list address.
            Assert.Throws<MarketException>(() => Market.Parse("{\"list\":[]}", new List<string>()));
            Assert.Throws<MarketException>(() => Market.Parse("{\"mods\":3}", new List<string>()));
            Assert.Contains("newer launcher", Assert.Throws<MarketException>(() => Market.Parse("{\"format\":2,\"mods\":[]}", new List<string>())).Message);
            Assert.Contains("Only https", Assert.Throws<MarketException>(() => Market.FetchList("http://mods.example/mods.json")).Message);
        }

        [Fact]
        public void BrokenEntriesAreSkippedWithTheirReason()
        {
            // A 64-character hex string is a valid sha256; dropping one character below makes it
            // invalid.
            string sha = new string('a', 64);
            string good = "'download':{'url':'https://m.example/a.zip','sha256':'" + sha + "','size':'10'}";
            List<string> skipped = new List<string>();
            // Each entry breaks one rule; a reason starts with the entry's name, or its id when it
            // has no name, as in "same: no name".
            List<MarketMod> mods = Parse(skipped,
                "{'id':'Bad','name':'Upper'}",
                "{'id':'same','page':'https://m.example/p'}",
                "{'id':'both','name':'Both','version':'1'," + good + ",'nexus':{'mod':'5','file':'Both'}}",
                "{'id':'plain','name':'Plain','version':'1'," + good.Replace("https", "http") + "}",
                "{'id':'hash','name':'Hash','version':'1'," + good.Replace(sha, sha.Substring(1)) + "}",
                "{'id':'size','name':'Size','version':'1'," + good.Replace("'10'", "'-10'") + "}",
                "{'id':'version','name':'Version'," + good + "}",
                "{'id':'same','name':'Same','version':'1'," + good + "}",
                "{'id':'same','name':'Again','page':'https://m.example/p'}");
            // The first "same" was skipped for having no name, so "Same" is the first use of the
            // id and "Again" the repeat; the size given as the string "10" is accepted, "-10" is
            // not.
            Assert.Equal("Same", Assert.Single(mods).Name);
            Assert.Equal(new[]
            {
                "Upper: the id must be lower case letters, digits, dots, dashes or underscores",
                "same: no name",
                "Both: it has both a download and a Nexus file",
                "Plain: the download must be an https link",
                "Hash: the download has no valid sha256",
                "Size: the download has no valid size",
                "Version: no version",
                "Again: the id is used twice",
            }, skipped);
        }

        [Fact]
        public void KeptEntriesLoseBadLinksAndUnsafeConflicts()
        {
            // Http image and page links are blanked instead of refusing the entry, and the nexus
            // block makes it a mod found among downloads.
            MarketMod mod = Assert.Single(Parse(new List<string>(),
                "{'id':'nexus','name':'Nexus','image':'http://m.example/i.png','page':'http://m.example/p','nexus':{'mod':'77','file':'Night'},"
                + "'conflicts':['data/a.dat','/etc/x','..\\\\x','b\\\\c.dat',' ']}"));
            Assert.True(mod.FromDownloads);
            Assert.Equal("", mod.Image + mod.Page);
            // Conflicts keep only relative paths, with / turned into \; the rooted path, the ..
            // path and the blank one are dropped.
            Assert.Equal(new[] { @"data\a.dat", @"b\c.dat" }, mod.Conflicts);
        }

        [Fact]
        public void DownloadsOffTheirPinAreRefused()
        {
            string folder = Temp.Folder();
            // Each path fails in one way: a 404, a declared length of 6, 5 wrong bytes, and
            // chunked bodies of 6 or 4 bytes.
            using (Loopback server = new Loopback(c =>
            {
                string path = c.Request.Url.AbsolutePath;
                if (path == "/missing") { Loopback.Send(c, 404, ""); return; }
                if (path == "/long") { Loopback.Send(c, 200, new byte[6]); return; }
                if (path == "/wrong") { Loopback.Send(c, 200, new byte[5]); return; }
                // No length given: the bytes are counted as they come.
                c.Response.SendChunked = true;
                c.Response.OutputStream.Write(Zip, 0, path == "/more" ? 5 : 4);
                if (path == "/more") c.Response.OutputStream.Write(Zip, 0, 1);
            }))
            {
                // Every refused entry has the same pin of 5 bytes, so only the served body differs
                // between cases.
                Func<string, string> refusal = name => Assert.Throws<MarketException>(() => Market.Download(new MarketMod
                {
                    Id = "m", Name = "M", Download = server.Address + name, Sha256 = GraphicsFix.Sha256(Zip), Size = 5,
                }, folder, (done, total) => { })).Message;
                // A declared length is checked against the pin before reading; "more" fails while
                // bytes are counted and "short" when the stream ends at 4.
                Assert.Equal("The server offers 6 B, the list says 5 B.", refusal("long"));
                Assert.Equal("The download is larger than the list says.", refusal("more"));
                Assert.Equal("The download stopped at 4 B of 5 B.", refusal("short"));
                Assert.Contains("SHA-256", refusal("wrong"));
                Assert.StartsWith("Could not download M: ", refusal("missing"));
            }
            // No failed download leaves any file behind in the folder.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // An entry with only a name and no download link is refused before any request.
            Assert.Throws<MarketException>(() => Market.Download(new MarketMod { Name = "Page only" }, folder, null));
        }

        [Fact]
        public void PicturesAreFetchedOnceThenCached()
        {
            int requests = 0;
            // Interlocked because answers run on pool threads.
            using (Loopback server = new Loopback(c => { Interlocked.Increment(ref requests); Loopback.Send(c, 200, Zip); }))
            {
                Assert.Equal(Zip, Market.Picture(server.Address + "a.png"));
                Assert.Equal(Zip, Market.Picture(server.Address + "a.png"));
            }
            // The second call is answered from the cache without a request.
            Assert.Equal(1, requests);
        }

        [Fact]
        public void DownloadsMatchTheNexusFileNewestFirst()
        {
            string folder = Temp.Folder();
            // Only names for mod 123 whose file part is "Night Ops" followed by a dash or a space
            // and ending in .zip are expected to match; "Opsy", mod 124 and the .txt file are not.
            string[] names =
            {
                "Night Ops-123-1-2-1700000000.zip", "Night Ops HD-123-1-10-1700000001 (2).zip", "Night Ops-123-1-2-1700000002.zip",
                "Night Ops-124-2-0-1700000000.zip", "Night Opsy-123-3-1700000000.zip", "Night Ops-123-9-1700000000.txt",
            };
            foreach (string name in names) File.WriteAllText(Path.Combine(folder, name), "");
            // The first file is made an hour older, so it must come last.
            File.SetLastWriteTime(Path.Combine(folder, names[0]), DateTime.Now.AddHours(-1));
            MarketMod mod = new MarketMod { NexusMod = 123, NexusFile = "night ops" };
            List<LocalDownload> found = Market.FindDownloads(mod, folder);
            Assert.Equal(new[] { names[1], names[2], names[0] }, found.ConvertAll(d => Path.GetFileName(d.Path)));
            // The dashed numbers after the mod number become the version, as 1-10 giving 1.10.
            Assert.Equal(new[] { "1.10", "1.2", "1.2" }, found.ConvertAll(d => d.Version));
            // An entry without a NexusMod finds nothing.
            Assert.Empty(Market.FindDownloads(new MarketMod { NexusFile = "night ops" }, folder));
        }
    }
}
