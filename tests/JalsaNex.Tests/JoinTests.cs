/*
 * Checks, through expected values, how a join link or typed address becomes the game's command
 * line, how player names are cleaned, and how the name kept in the game's networkconfig.cfg is
 * read and rewritten. Links.Address takes the address out of an igi2 link, Game.ParseAddress turns
 * it into an endpoint, and Game.JoinArguments builds the argument string from that endpoint, a
 * name and a password. The last test writes the igi2 link handler into the current user's registry
 * and deletes it again in a finally block.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace JalsaNex.Tests
{
    public class JoinTests
    {
        [Fact]
        public void JoiningALinkGivesTheGameItsArguments()
        {
            string address = Links.Address("igi2://203.0.113.5:26005/");
            // With both flags true the string gains "Window" in front and "Nx13Server" at the end;
            // the calls below pass a single false and get neither.
            Assert.Equal("Window IP203.0.113.5 Port26005 Level3 Player\"Neo\" Password\"secret12\" Nx13Server",
                Game.JoinArguments(Game.ParseAddress(address), "Neo", "secret12", true, true));
        }

        [Fact]
        public void AddressesAreIPv4WithAPortUpTo65535()
        {
            // Surrounding spaces are trimmed, a missing port becomes 26001, and "localhost" comes
            // out as 127.0.0.1.
            Assert.Equal("203.0.113.5:26001", Game.ParseAddress(" 203.0.113.5 ").ToString());
            Assert.Equal("127.0.0.1:7", Game.ParseAddress("localhost:7").ToString());
            // Each of these must give null: no input, an empty host or port, port 0 or 65536, a
            // signed port, IPv6 forms and a host name that cannot be found.
            foreach (string bad in new[] { null, "", ":26001", "203.0.113.5:", "203.0.113.5:0", "203.0.113.5:65536", "203.0.113.5:+5", "::", "[::1]:5", "no such host:7" })
                Assert.Null(Game.ParseAddress(bad));
        }

        [Fact]
        public void NameAndPasswordAreCleanedForTheCommandLine()
        {
            // The quote, the tab and the spaces vanish from the name, which comes out as
            // "abcdefghijklmnopqrs"; the password "123456789" keeps only its first eight
            // characters.
            Assert.Equal("IP203.0.113.5 Port26001 Level3 Player\"abcdefghijklmnopqrs\" Password\"12345678\"",
                Game.JoinArguments(Game.ParseAddress("203.0.113.5"), " \"abcdefghij\tklmnopqrs tuvw", "123456789", false));
            // A null name gives an empty Player"", and a password of only a space and a quote
            // leaves the Password part out altogether.
            Assert.Equal("IP203.0.113.5 Port26001 Level3 Player\"\"", Game.JoinArguments(Game.ParseAddress("203.0.113.5"), null, " \" ", false));
        }

        [Fact]
        public void LinksNameAnAddressOrNothing()
        {
            // Upper-case scheme, no "//", a percent-encoded colon, a query and a fragment are all
            // accepted.
            Assert.Equal("203.0.113.5:26005", Links.Address("IGI2:203.0.113.5%3A26005?from=invite#x"));
            // Make and Address round-trip an address that has no port.
            Assert.Equal("203.0.113.5", Links.Address(Links.Make("203.0.113.5")));
            // Null for an empty link, a port over 65535, another scheme and a scheme that merely
            // starts with igi2.
            foreach (string bad in new[] { null, "", "igi2://", "igi2://203.0.113.5:99999", "http://203.0.113.5", "igi22://203.0.113.5" })
                Assert.Null(Links.Address(bad));
        }

        [Fact]
        public void TheGameKeepsTheNameInNetworkConfig()
        {
            // Temp.Game builds a folder from path and content pairs; the two name lines differ in
            // case and spacing, and the first carries a clan tag and a trailing comment.
            string game = Temp.Game("networkconfig.cfg", "// cfg\r\nlo playername(\"[NX] Old\"); // me\r\n  LO PlayerName ( \"Other\");\r\nlo svname(\"x\");");
            string file = Path.Combine(game, "networkconfig.cfg");
            // The name comes from the first playername line, with its leading "[NX] " tag taken
            // off.
            Assert.Equal("Old", Game.ConfiguredName(game));
            // The new name is cleaned of spaces and quotes and written into every playername line,
            // whatever its case; true means the file changed.
            Assert.True(Game.SetConfiguredName(game, " \"Neo\" "));
            // Only the quoted value changes: comments, indentation, keyword case and other lines
            // stay as they were.
            Assert.Equal("// cfg\r\nlo playername(\"Neo\"); // me\r\n  LO PlayerName ( \"Neo\");\r\nlo svname(\"x\");", File.ReadAllText(file));
            // Setting the name it already holds writes nothing and returns false.
            Assert.False(Game.SetConfiguredName(game, "Neo"));
            Assert.Equal("Neo", Game.ConfiguredName(game));
        }

        [Fact]
        public void ANameLineIsAddedWhenMissing()
        {
            string game = Temp.Game("networkconfig.cfg", "lo svname(\"x\");\nlo svport 26001");
            Assert.Equal("", Game.ConfiguredName(game));
            // A name that cleans to nothing is refused and the file is left alone.
            Assert.False(Game.SetConfiguredName(game, " \t\""));
            Assert.True(Game.SetConfiguredName(game, "Neo"));
            // The missing line is put at the end, after a newline because the file did not end
            // with one, and gets its own newline.
            Assert.Equal("lo svname(\"x\");\nlo svport 26001\nlo playername(\"Neo\");\n", File.ReadAllText(Path.Combine(game, "networkconfig.cfg")));
            string bare = Temp.Game();
            // Without networkconfig.cfg no file is made and false comes back; reading gives "" for
            // a missing file and for a null folder.
            Assert.False(Game.SetConfiguredName(bare, "Neo"));
            Assert.Equal("", Game.ConfiguredName(bare));
            Assert.Equal("", Game.ConfiguredName(null));
        }

        [Fact]
        public void OnlyALeadingClanTagIsTakenOff()
        {
            // Only a tag at the start of the trimmed name goes; the later "[1]" just loses its
            // brackets.
            Assert.Equal("Neo1", Game.CleanName(" [AB]Neo[1]"));
            // Five letters or a dash inside the brackets are not taken as a tag, so only the
            // brackets are dropped.
            Assert.Equal("ABCDENeo", Game.CleanName("[ABCDE]Neo"));
            Assert.Equal("A-B Neo", Game.CleanName("[A-B] Neo"));
            // After the tag goes the name is cut to 20 characters.
            Assert.Equal("abcdefghijklmnopqrst", Game.CleanName("[NX]abcdefghijklmnopqrstuvw"));
            Assert.Equal("", Game.CleanName(null));
        }

        [Fact]
        public void LinksAreRegisteredToOpenThisLauncher()
        {
            // Mono keeps HKEY_CURRENT_USER under the home it started with, not the tests' temp one,
            // so the key is taken out again; the launcher writes it back on its next start.
            try
            {
                // Register must create HKCU\Software\Classes\igi2 with an empty "URL Protocol"
                // value and an open command that passes the link as a quoted %1 after the quoted
                // program path.
                Links.Register(@"C:\Games\JalsaNex.exe");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\igi2"))
                {
                    Assert.Equal("", key.GetValue("URL Protocol"));
                    Assert.Equal("\"C:\\Games\\JalsaNex.exe\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\igi2", false); }
        }
    }
}
