/*
 * Covers what happens around a game start: the graphics fix downloaded into a cache and put into
 * or taken out of the game folder, the renderer mode in Renderer.Ini, the frame cap and v-sync in
 * IGI2Patch.ini, crash summaries from reports, exit codes and dumps, and the update check against
 * a manifest. GraphicsFix keeps static state, the release in use and the cache root, so the
 * constructor and Dispose set and restore both around each test. Fix releases are served by
 * Loopback with GraphicsFix.Use pinned to a zip's size and hashes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Xunit;

namespace JalsaNex.Tests
{
    public class PlayTests : IDisposable
    {
        /// <summary>
        /// Kept once so Dispose can put the real cache root back.
        /// </summary>
        static readonly string OwnCacheRoot = GraphicsFix.CacheRoot;
        /// <summary>
        /// The DLL bytes whose hash the test release pins.
        /// </summary>
        static readonly byte[] Dll = Encoding.ASCII.GetBytes("MZ d3d8");

        // Each test downloads into a cache of its own, and the release is put back after it.
        public PlayTests() { GraphicsFix.CacheRoot = Temp.Folder(); }

        public void Dispose()
        {
            // Serve replaces the release in use, so the official one is restored.
            GraphicsFix.Use = GraphicsFix.Official;
            GraphicsFix.CacheRoot = OwnCacheRoot;
        }

        static string Patch(string cap, string rate, string vsync)
        {
            return Temp.Game("IGI2Patch.ini", "[NewFPSLimiterPatch]\r\nMaxRenderFPS=" + cap
                + "\r\n[RefreshRatePatch]\r\nFullScreenRefreshRate=" + rate + "\r\nFullscreenVSyncMode=" + vsync + "\r\n");
        }

        /// <summary>A dgVoodoo zip: the dll under a backslashed path, and a conf.</summary>
        static byte[] Zip(byte[] dll)
        {
            MemoryStream m = new MemoryStream();
            // leaveOpen is true so m can still be read after disposing the archive writes its end
            // records.
            using (ZipArchive zip = new ZipArchive(m, ZipArchiveMode.Create, true))
            {
                // The entry name has backslashes while DllEntry uses slashes, so the lookup must
                // treat both alike.
                using (Stream s = zip.CreateEntry(@"MS\x86\D3D8.dll").Open()) s.Write(dll, 0, dll.Length);
                // The watermark starts true so its change to false by Apply can be seen.
                using (StreamWriter s = new StreamWriter(zip.CreateEntry("dgVoodoo.conf").Open())) s.Write("[General]\n dgVoodooWatermark = true\n");
            }
            return m.ToArray();
        }

        /// <summary>Serves the zip on loopback as the release in use.</summary>
        static Loopback Serve(byte[] served, byte[] release)
        {
            Loopback server = new Loopback(context => Loopback.Send(context, 200, served));
            // The pin always comes from release, so served can differ from it; the loopback
            // address is plain http and is accepted, as the download succeeds below.
            GraphicsFix.Use = new GraphicsFix.Release
            {
                Name = "dgVoodoo test", ZipUrl = server.Address + "dgVoodoo.zip", ZipSize = release.Length,
                ZipSha256 = GraphicsFix.Sha256(release), DllEntry = "MS/x86/D3D8.dll",
                DllSha256 = GraphicsFix.Sha256(Dll), ConfEntry = "dgVoodoo.conf",
            };
            return server;
        }

        [Fact]
        public void LaunchPutsTheFixInAndTakesItOut()
        {
            string game = Temp.Game(Renderer.Ini, "[Renderer]\nMode=dx11\n");
            byte[] zip = Zip(Dll);
            string note;
            using (Serve(zip, zip))
            {
                // As a launch with no renderer chosen and the fix on: dx8, and the fix fetched for the next one.
                Renderer.Kind kind = Renderer.Of("", true);
                Assert.True(Renderer.WriteMode(game, kind));
                Assert.False(GraphicsFix.Apply(game, out note));
                Assert.Equal("graphics fix not downloaded yet", note);
                // Null means the download succeeded.
                Assert.Null(GraphicsFix.Download());
            }
            // The server is gone, so success here comes from the cache.
            Assert.Null(GraphicsFix.Download());
            Assert.True(GraphicsFix.Apply(game, out note));
            Assert.Equal(GraphicsFix.Kind.Ours, GraphicsFix.Current(game));
            Assert.Equal("[Renderer]\nMode=dx8\n", Temp.Read(game, Renderer.Ini));
            Assert.Equal(Dll, File.ReadAllBytes(Path.Combine(game, "d3d8.dll")));
            // Apply turns the watermark off in the conf it copies in.
            Assert.Equal("[General]\n dgVoodooWatermark = false\n", Temp.Read(game, "dgVoodoo.conf"));
            // The fix turned off again.
            GraphicsFix.Remove(game);
            Assert.Equal(GraphicsFix.Kind.None, GraphicsFix.Current(game));
            // Remove takes the DLL and the conf out again.
            Assert.False(File.Exists(Path.Combine(game, "dgVoodoo.conf")));
        }

        [Fact]
        public void DownloadRefusesAnythingButTheRelease()
        {
            byte[] zip = Zip(Dll), other = Zip(Encoding.ASCII.GetBytes("MZ other"));
            // One byte over the pinned size.
            byte[] longer = new byte[zip.Length + 1];
            zip.CopyTo(longer, 0);
            using (Serve(longer, zip))
                Assert.Equal("the download is bigger than the release", GraphicsFix.Download());
            byte[] changed = (byte[])zip.Clone();
            // Flipping one bit keeps the size but breaks the hash.
            changed[changed.Length - 1] ^= 1;
            using (Serve(changed, zip))
                Assert.Equal("the download is not the release it should be", GraphicsFix.Download());
            // Pinned to its own zip, which passes, but its DLL does not match the hash of Dll.
            using (Serve(other, other))
                Assert.Equal("the release does not have the expected D3D8.dll", GraphicsFix.Download());
            GraphicsFix.Use.ZipUrl = "http://example.invalid/dgVoodoo.zip";
            Assert.Equal("not https", GraphicsFix.Download());
            // None of the refused downloads is cached; this test has a cache of its own.
            Assert.False(GraphicsFix.Cached);
        }

        [Fact]
        public void OnlyTheFixAsPutInIsTakenOut()
        {
            byte[] zip = Zip(Dll);
            using (Serve(zip, zip))
                Assert.Null(GraphicsFix.Download());
            string note, game = Temp.Game("d3d8.dll", "own");
            Assert.False(GraphicsFix.Apply(game, out note));
            // A d3d8.dll already in the game is kept, and Current reports it as Other.
            Assert.Equal("own d3d8.dll kept", note);
            Assert.Equal(GraphicsFix.Kind.Other, GraphicsFix.Current(game));
            // A conf already there is kept out of the state, and a dll changed since is left.
            game = Temp.Game("dgVoodoo.conf", "mine");
            Assert.True(GraphicsFix.Apply(game, out note));
            // Applying a second time still succeeds.
            Assert.True(GraphicsFix.Apply(game, out note));
            File.WriteAllText(Path.Combine(game, "d3d8.dll"), "changed");
            GraphicsFix.Remove(game);
            // The conf was there before, so Remove keeps it; the changed DLL is left and reads as
            // Other.
            Assert.Equal("mine", Temp.Read(game, "dgVoodoo.conf"));
            Assert.Equal(GraphicsFix.Kind.Other, GraphicsFix.Current(game));
        }

        [Fact]
        public void RendererFollowsTheSettingThenTheFix()
        {
            // A setting that names a renderer wins in any case: "DX11" gives Sachal with the flag
            // true, "dgvoodoo" gives Voodoo with it false; "dx9" with true gives Voodoo and null
            // with false gives Direct3D8.
            Assert.Equal(Renderer.Kind.Sachal, Renderer.Of("DX11", true));
            Assert.Equal(Renderer.Kind.Voodoo, Renderer.Of("dgvoodoo", false));
            Assert.Equal(Renderer.Kind.Direct3D8, Renderer.Of("dx8", true));
            Assert.Equal(Renderer.Kind.Direct3D8, Renderer.Of(null, false));
            Assert.Equal(Renderer.Kind.Voodoo, Renderer.Of("dx9", true));
            string game = Temp.Game(Renderer.Ini, "[Renderer]\nVSync=0\n", @"plugins\igi2_unified.dll", "..seltavo_d3d11..");
            Assert.True(Renderer.WriteMode(game, Renderer.Kind.Voodoo));
            // Voodoo and Direct3D8 both write Mode=dx8, so the second call changes nothing; the
            // existing VSync key is left as it is.
            Assert.False(Renderer.WriteMode(game, Renderer.Kind.Direct3D8));
            Assert.False(Renderer.WriteVSyncDefault(game));
            Assert.Equal("[Renderer]\nVSync=0\nMode=dx8\n", Temp.Read(game, Renderer.Ini));
            // Supported is true with this plugin DLL present and false in an empty folder.
            Assert.True(Renderer.Supported(game));
            game = Temp.Game();
            // Without the ini nothing is written.
            Assert.False(Renderer.WriteMode(game, Renderer.Kind.Sachal));
            Assert.False(Renderer.WriteVSyncDefault(game));
            Assert.False(Renderer.Supported(game));
        }

        [Fact]
        public void NoCapStaysWhenChosenOrBehindTheZoomFix()
        {
            string game = Patch("0", "75", "1");
            // Prepare returns false with the flag true, and with it false once the plugin DLL
            // holding the zoom text exists.
            Assert.False(FrameLimit.Prepare(game, true));
            Directory.CreateDirectory(Path.Combine(game, "plugins"));
            File.WriteAllText(Path.Combine(game, @"plugins\igi2_unified.dll"), "..scope/binocular zoom 60 native steps..");
            Assert.False(FrameLimit.Prepare(game, false));
            // The cap of 0 stays; 75 Hz is not among the modes, so the rate and v-sync are set to
            // 0 and the note says why.
            Assert.Equal("unlimited FPS, v-sync off: the screen has no 75 Hz", FrameLimit.PrepareRefresh(game, new[] { 60, 144 }, false));
            Assert.Equal("[NewFPSLimiterPatch]\r\nMaxRenderFPS=0\r\n[RefreshRatePatch]\r\nFullScreenRefreshRate=0\r\nFullscreenVSyncMode=0\r\n",
                Temp.Read(game, "IGI2Patch.ini"));
        }

        [Fact]
        public void VSyncGoesOffWhenTheCapOutrunsTheScreen()
        {
            string game = Patch("165", "60", "1");
            // No modes at all gives null.
            Assert.Null(FrameLimit.PrepareRefresh(game, new int[0], false));
            // The cap of 165 is above the 60 Hz rate, so v-sync goes off; the repeat call finds it
            // off already and gives null.
            Assert.Equal("165 FPS, v-sync off", FrameLimit.PrepareRefresh(game, new[] { 60, 144 }, false));
            Assert.Null(FrameLimit.PrepareRefresh(game, new[] { 60, 144 }, false));
            Assert.Contains("FullscreenVSyncMode=0", Temp.Read(game, "IGI2Patch.ini"));
            // With cap and rate 0 nothing is said unless the last argument is true.
            Assert.Null(FrameLimit.PrepareRefresh(Patch("0", "0", "1"), new[] { 60 }, false));
            Assert.Equal("unlimited FPS, v-sync off", FrameLimit.PrepareRefresh(Patch("0", "0", "1"), new[] { 60 }, true));
        }

        [Fact]
        public void CrashReportNamesTheModule()
        {
            string game = Temp.Game("igi2.RPT", "Exception code: C0000005 ACCESS_VIOLATION\r\nFault address:  0040123A 01:0000023A\r\n"
                + "10000000h 4096 d3d8.dll\r\n00400000h 1048576 igi2.exe\r\n");
            // The arguments are the game folder, the start time, a process id and the exit code,
            // cast unchecked because it does not fit in int.
            CrashInfo crash = CrashInfo.AfterExit(game, DateTime.Now, 100, unchecked((int)0xC0000005));
            // Fault address 0040123A lies in igi2.exe, loaded at 00400000 with size 1048576,
            // giving offset 0x123A.
            Assert.Equal("ACCESS_VIOLATION at igi2.exe+0x123A", crash.Summary);
            Assert.Equal(Path.Combine(game, "igi2.RPT"), crash.ReportPath);
        }

        [Fact]
        public void WithoutAFreshReportOnlyACrashCodeOrDumpCounts()
        {
            DateTime started = DateTime.Now;
            string game = Temp.Game("igi2.RPT", "Exception code: C0000005 ACCESS_VIOLATION\r\n");
            // The report is older than the start, so it is ignored.
            File.SetLastWriteTime(Path.Combine(game, "igi2.RPT"), started.AddMinutes(-1));
            // A crash exit code is then named in hex.
            Assert.Equal("Crashed with 0xC0000094", CrashInfo.AfterExit(game, started, 101, unchecked((int)0xC0000094)).Summary);
            // Exit code 1 without a report or dump is no crash.
            Assert.Null(CrashInfo.AfterExit(game, started, 101, 1));
            // A random process id keeps the dump apart from any real one.
            int id = new Random().Next(1000, int.MaxValue);
            Directory.CreateDirectory(Reports.CrashDumpFolder);
            // A dump named igi2.exe.<id>.dmp in the crash dump folder counts as a crash.
            File.WriteAllText(Path.Combine(Reports.CrashDumpFolder, "igi2.exe." + id + ".dmp"), "");
            Assert.Equal("Crash (Windows saved a crash dump)", CrashInfo.AfterExit(game, started, id, 1).Summary);
        }

        [Fact]
        public void AReportWithoutANameOrModuleKeepsTheRawCodeAndAddress()
        {
            string game = Temp.Game("a.RPT", "Exception code: C0000094\r\nFault address: 7C80123A\r\n00400000h 4096 igi2.exe\r\n", "b.RPT", "");
            // The code has no name and 7C80123A is outside igi2.exe's 4096 bytes from 00400000, so
            // both stay raw.
            Assert.Equal("C0000094 at 7C80123A", CrashInfo.FromReport(Path.Combine(game, "a.RPT")).Summary);
            // An empty report still gives "Crash".
            Assert.Equal("Crash", CrashInfo.FromReport(Path.Combine(game, "b.RPT")).Summary);
        }

        [Fact]
        public void TheUpdateCheckNamesGameFilesChangedSinceTheUpdate()
        {
            string qvm = GraphicsFix.Sha256(Encoding.ASCII.GetBytes("qvm"));
            // The first line is the version passed to StartCheck; each other line is a hash, a
            // size and a path.
            string manifest = "7\n" + GraphicsFix.Sha256(Dll) + " 7 d3d8.dll\n" + qvm + " 3 missions/m1/objects.qvm\n" + qvm + " 3 launcher\n";
            using (Loopback server = new Loopback(c => Loopback.Send(c, c.Request.Url.AbsolutePath == "/manifest.txt" ? 200 : 404, manifest)))
            {
                Func<string, string> check = delegate(string game)
                {
                    string said = null;
                    ManualResetEvent done = new ManualResetEvent(false);
                    // The last delegate runs the result handler, here at once, and the event lets
                    // the test wait up to two seconds for it.
                    Integrity.StartCheck(server.Address, 7, game, delegate(string text) { said = text; done.Set(); }, delegate(Action show) { show(); });
                    done.WaitOne(2000);
                    return said;
                };
                // The changed d3d8.dll and the missing objects.qvm are named in manifest order;
                // the launcher line, though missing too, is not.
                Assert.Equal("Changed since the update: d3d8.dll, missions/m1/objects.qvm.", check(Temp.Game("d3d8.dll", "MZ d3d9")));
                // Null when every listed game file matches.
                Assert.Null(check(Temp.Game("d3d8.dll", "MZ d3d8", @"missions\m1\objects.qvm", "qvm")));
            }
        }
    }
}
