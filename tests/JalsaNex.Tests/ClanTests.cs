using System;
using Xunit;

namespace JalsaNex.Tests
{
    public class ClanTests
    {
        [Fact]
        public void NamesCarryTheTagOnce()
        {
            // The own tag is taken off without regard to case, another clan's tag stays, and null
            // gives "".
            Assert.Equal("Neo", Clans.BaseName("NX", "[nx] Neo"));
            Assert.Equal("[AB] Neo", Clans.BaseName("NX", "[AB] Neo"));
            Assert.Equal("", Clans.BaseName(null, null));
            // FullName keeps a name that already carries the tag, falls back to the old name when
            // the new one is blank, and with no tag only trims.
            Assert.Equal("[NX] Neo", Clans.FullName("NX", "[NX] Neo", "Old"));
            Assert.Equal("[NX] Old", Clans.FullName("NX", " ", "Old"));
            Assert.Equal("Neo", Clans.FullName(null, " Neo ", null));
            // The room left for the base name is the game's limit less the tag, its brackets and
            // one space: for "ABCD" that is 7 characters.
            Assert.Equal(Game.MaxNameLength - "[ABCD] ".Length, Clans.MaxBaseName("ABCD", null));
            Assert.Equal(Game.MaxNameLength, Clans.MaxBaseName(null, null));
        }

        [Fact]
        public void TagsAreTwoToFourLettersOrDigits()
        {
            Assert.True(Clans.ValidTag("N7") && Clans.ValidTag("ABCD"));
            // A tag is 2 to 4 letters or digits; a space, a fifth character or null fails.
            Assert.False(Clans.ValidTag("N") || Clans.ValidTag("ABCDE") || Clans.ValidTag("N X") || Clans.ValidTag(null));
        }

        [Fact]
        public void DiscordInvitesAreNormalized()
        {
            Assert.Equal("", Clans.Discord("  "));
            Assert.Equal("https://discord.gg/Ab1", Clans.Discord(" discord.gg/Ab1"));
            Assert.Equal("https://discord.gg/Ab1", Clans.Discord("https://www.discord.com/invite/Ab1"));
            Assert.Null(Clans.Discord("https://evil.example/discord.gg/Ab1"));
            Assert.True(Clans.SafeDiscord("https://discord.gg/Ab1"));
            Assert.False(Clans.SafeDiscord("discord.gg/Ab1") || Clans.SafeDiscord("") || Clans.SafeDiscord(null));
        }

        [Fact]
        public void ArrivalsTellEachNewMemberOnce()
        {
            ClanInfo clan = new ClanInfo { Tag = "NX", Members = { "Neo", "Trin" } };
            ClanArrivals arrivals = new ClanArrivals();
            DateTime now = DateTime.Now;
            // The first update only sets who is already on, so Neo is not announced.
            Assert.Empty(arrivals.Update(clan, new[] { "[NX] Neo" }, now));
            string[] players = { "[NX] Neo", "[NX] Trin", "Smith" };
            Assert.Equal(new[] { "[NX] Trin joined your server." }, arrivals.Update(clan, players, now));
            // The same players a minute later bring nothing new.
            Assert.Empty(arrivals.Update(clan, players, now.AddMinutes(1)));
        }

        [Fact]
        public void ArrivalsNeedAClanAndRepeatOnlyAfterTenMinutes()
        {
            ClanInfo clan = new ClanInfo { Tag = "NX", Members = { "Neo" } };
            ClanArrivals arrivals = new ClanArrivals();
            DateTime now = DateTime.Now;
            string[] none = { }, neo = { "[NX] Neo" };
            arrivals.Update(clan, none, now);
            // Without a clan nothing is announced.
            Assert.Empty(arrivals.Update(null, neo, now));
            arrivals.Update(clan, none, now);
            Assert.Single(arrivals.Update(clan, neo, now));
            arrivals.Update(clan, none, now);
            // Neo left and came back, but 9 minutes after his last announcement is too soon; 11 is
            // enough.
            Assert.Empty(arrivals.Update(clan, neo, now.AddMinutes(9)));
            arrivals.Update(clan, none, now);
            Assert.Single(arrivals.Update(clan, neo, now.AddMinutes(11)));
        }
    }
}
