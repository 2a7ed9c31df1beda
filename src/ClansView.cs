/*
 * Builds the clans pane from ClansView.xaml, wires its buttons, and redraws it from the
 * ClanDirectory each time that directory raises Changed. Reading runs one way: Show calls ShowList
 * and ShowMine, which build fresh row objects from clans.List and clans.Mine and set them as
 * ItemsSource. Every write goes through Send, which hands the action to clans.Run. A busy flag
 * keeps a second call from starting while one is pending. On success the callback calls clans.Use
 * or clans.Forget and updates the launcher status; errors go to the ClanMessage text through Say.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace JalsaNex {
	// The Clans screen. It lists the clans, shows the clan you are in with the
	// logo, the Discord button and the members, and the leader gets its
	// controls.
	//
	// Only one clan call runs at a time; further clicks are ignored until the
	// answer is in.
	sealed class ClansView {
		/// <summary>
		/// Element loaded from ClansView.xaml; every control here is looked up inside it by name.
		/// </summary>
		public readonly FrameworkElement Root;

		readonly Launcher   launcher;
		readonly ClanDirectory   clans;
		/// <summary>
		/// playerName and ownServer are called each time they are needed, so changes made elsewhere
		/// in the launcher are seen on the next use.
		/// </summary>
		readonly Func<string>    playerName;
		readonly Func<string>    ownServer;

		readonly ListBox    clanList;
		readonly TextBox    searchBox;
		readonly TextBlock  message;

		/// <summary>
		/// Picture bytes for a clan not yet made, previewed in NewLogo and sent as base64 by
		/// Create; only a successful Create clears it.
		/// </summary>
		byte[] newLogo;
		/// <summary>
		/// Set by Send and cleared in both callbacks of clans.Run; while it is true, Send returns
		/// without doing anything.
		/// </summary>
		bool   busy;

		public ClansView(Launcher launcher, ClanDirectory clans, Func<string> playerName, Func<string> ownServer) {
			this.launcher   = launcher;
			this.clans      = clans;
			this.playerName = playerName;
			this.ownServer  = ownServer;

			Root = Xaml.Load<FrameworkElement>("ClansView.xaml");

			clanList   = Xaml.Find<ListBox>(Root  , "ClanList");
			searchBox  = Xaml.Find<TextBox>(Root  , "ClanSearchBox");
			message    = Xaml.Find<TextBlock>(Root, "ClanMessage");

			// Filtering is local: typing only rebuilds the rows from clans.List, with no call.
			searchBox.TextChanged += ((sender, e) => ShowList());

			Xaml.Find<Button>(Root, "ClanRefreshButton").Click += ((sender, e) => clans.Refresh());

			// One handler on the list catches the buttons inside each row; the Discord button
			// carries its link in Tag.
			clanList.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) => {
				Button button = e.OriginalSource as Button;
				if (button != null && button.Tag is string) OpenDiscord((string) button.Tag);
			}));

			Xaml.Find<Button>(Root, "PickLogoButton").Click += ((sender, e) => PickNewLogo());
			Xaml.Find<Button>(Root, "CreateClanButton").Click += ((sender, e) => Create());
			Xaml.Find<Button>(Root, "JoinClanButton").Click += ((sender, e) => Join());

			Xaml.Find<Button>(Root, "LeaveClanButton").Click += ((sender, e) => Leave());
			Xaml.Find<Button>(Root, "MyDiscordButton").Click += ((sender, e) => { if (clans.Mine != null) OpenDiscord(clans.Mine.Clan.Discord); });
			Xaml.Find<Button>(Root, "CopyInviteButton").Click += ((sender, e) => {
				if (clans.Mine != null && Copy(clans.Mine.Invite)) launcher.Status("Invite code " + clans.Mine.Invite + " copied.");
			});
			// newInvite true asks for a fresh invite code, and the text warns that the old one
			// stops working.
			Xaml.Find<Button>(Root, "NewInviteButton").Click += ((sender, e) => Change("edit", new Dictionary<string, object> { { "newInvite", true } }, "New invite code made. The old one stops working."));
			Xaml.Find<Button>(Root, "AddServerButton").Click += ((sender, e) => AddServer());
			// Each server's remove button carries its address in Tag and sends the same "server"
			// action with remove set to true.
			Xaml.Find<ItemsControl>(Root, "MyServerList").AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) => {
				Button button = e.OriginalSource as Button;
				if (button != null && button.Tag is string) Change("server", new Dictionary<string, object> { { "address", button.Tag }, { "remove", true } }, ((string) button.Tag) + " is no longer a clan server.");
			}));
			Xaml.Find<Button>(Root, "SaveDiscordButton").Click += ((sender, e) => SaveDiscord());
			Xaml.Find<Button>(Root, "ChangeLogoButton").Click += ((sender, e) => ChangeLogo());
			Xaml.Find<Button>(Root, "RemoveLogoButton").Click += ((sender, e) => Change("edit", new Dictionary<string, object> { { "logo", "" } }, "Logo removed."));

			// Member row tags are "action|member", built in ShowMine and split at the first '|'.
			// For example, "rank|NX Bob" gives action "rank" and member "NX Bob". Tags without '|'
			// are ignored, and so are clicks while there is no own clan.
			Xaml.Find<ItemsControl>(Root, "MemberList").AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) => {
				Button button = e.OriginalSource as Button;
				string tag    = button == null ? null : button.Tag as string;
				int split     = tag == null ? -1 : tag.IndexOf('|');
				if (split < 0 || clans.Mine == null) return;

				string action = tag.Substring(0, split);
				string member = tag.Substring(split + 1);

				if (action == "remove") {
					if (Dialog.Ask(launcher.Owner, "Remove " + member + "?", member + " leaves the clan.")) {
						Change("kick", new Dictionary<string, object> { { "member", member } }, member + " was removed from the clan.");
					}
				} else if (action == "rank") {
					// Rank toggles: a member already in Moderators is sent with moderator false,
					// any other member with true.
					bool makeModerator = !clans.Mine.Clan.Moderators.Contains(member);
					Change("rank", new Dictionary<string, object> { { "member", member }, { "moderator", makeModerator } }, member + (makeModerator ? " is a moderator now." : " is a member again."));
				} else if (action == "lead") {
					if (Dialog.Ask(launcher.Owner, "Make " + member + " the leader?", member + " takes over the clan. You become a moderator.")) {
						Change("lead", new Dictionary<string, object> { { "member", member } }, member + " leads the clan now.");
					}
				}
			}));

			// Show runs on every directory change, including changes made by Use or Forget in this
			// view's own callbacks.
			clans.Changed += Show;
		}

		// The pane opened.
		public void Activate() {
			// Cached data is drawn first, so the pane is not blank while Refresh runs.
			Show();
			clans.Refresh();
		}

		void Show() {
			ShowList();
			ShowMine();
		}

		void ShowList() {
			string search     = searchBox.Text.Trim();
			List<ClanRow> rows = new List<ClanRow>();

			// Biggest clans come first, and ties go by tag ignoring case. With 5, 3 and 3 members,
			// the 5 comes first, then the two 3s in tag order.
			foreach (ClanInfo clan in clans.List.OrderByDescending(delegate(ClanInfo c) { return c.Members.Count; }).ThenBy(delegate(ClanInfo c) { return c.Tag; }, StringComparer.OrdinalIgnoreCase)) {
				if (search.Length > 0 && !Matches(clan, search)) continue;

				// Sub reads, for example, "1 member  ·  2 servers  ·  led by X". The leader part
				// is dropped when Leader is empty, and the Discord button collapses when there is
				// no link.
				rows.Add(new ClanRow {
					Clan         = clan,
					Tag          = clan.Tag,
					TagText      = "[" + clan.Tag + "]",
					Name         = clan.Name,
					Sub          = Count(clan.Members.Count, "member") + "  ·  " + Count(clan.Servers.Count, "server") + (clan.Leader.Length > 0 ? "  ·  led by " + clan.Leader : ""),
					MembersTip   = string.Join("\n", clan.Members.ToArray()),
					Logo         = clans.Logo(clan),
					Discord      = clan.Discord,
					DiscordVisibility = clan.Discord.Length > 0 ? Visibility.Visible : Visibility.Collapsed
				});
			}

			// Keep the highlight while the list is filtered or refreshed.
			object picked = clanList.SelectedItem;
			// Rows are new objects on each pass, so the old pick is matched again by Id. If the
			// filter hides that clan, FirstOrDefault gives null and nothing stays selected.
			clanList.ItemsSource = rows;
			if (picked is ClanRow) clanList.SelectedItem = rows.FirstOrDefault(delegate(ClanRow r) { return r.Clan.Id == ((ClanRow) picked).Clan.Id; });

			// Counts member entries across all clans, not only the filtered rows.
			int players = clans.List.Sum(delegate(ClanInfo c) { return c.Members.Count; });
			// An error shows here only when the list is empty. Otherwise the text reads, for
			// example, "3 clans, 12 players, 1 shown", and the "shown" part appears only when the
			// filter hides rows.
			Text("ClanCountText", !clans.Loaded
				? "Loading clans..."
				: clans.Error != null && clans.List.Count == 0 ? clans.Error
				: Count(clans.List.Count, "clan") + ", " + Count(players, "player") + (rows.Count != clans.List.Count ? ", " + rows.Count + " shown" : ""));
			// Blank while loading or when rows exist; otherwise it tells a search miss from a load
			// error and from there being no clans at all.
			Text("ClanEmptyText", rows.Count > 0 || !clans.Loaded ? ""
				: clans.List.Count > 0 ? "No clan or player matches."
				: clans.Error != null  ? "Could not load clans. " + clans.Error
				: "No clans yet. Make the first one.");
		}

		/// <summary>
		/// Case-insensitive substring test on tag, name and every member name.
		/// </summary>
		static bool Matches(ClanInfo clan, string search) {
			return clan.Tag.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
				|| clan.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
				|| clan.Members.Any(delegate(string member) { return member.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0; });
		}

		// Your own clan, or the forms to make or join one.
		void ShowMine() {
			MyClan mine = clans.Mine;

			// Exactly one of the two panels is visible, depending on whether clans.Mine is set.
			Xaml.Find<FrameworkElement>(Root, "NoClanPanel").Visibility = mine == null ? Visibility.Visible   : Visibility.Collapsed;
			Xaml.Find<FrameworkElement>(Root, "ClanPanel").Visibility   = mine == null ? Visibility.Collapsed : Visibility.Visible;
			// The new-logo preview is updated even when already in a clan, because newLogo is
			// kept.
			Xaml.Find<Border>(Root, "NewLogo").Background               = newLogo == null ? null : Brush(newLogo);

			if (mine == null) return;

			ClanInfo clan = mine.Clan;

			Xaml.Find<Run>(Root  , "MyTagText").Text  = "[" + clan.Tag + "]";
			Xaml.Find<Run>(Root  , "MyNameText").Text = clan.Name;
			Brush logo  = clans.Logo(clan);
			Text("MyTagMark", clan.Tag);
			// The tag letters show in place of the logo only when Logo gives no brush.
			Xaml.Find<TextBlock>(Root, "MyTagMark").Visibility = logo == null ? Visibility.Visible : Visibility.Collapsed;
			Xaml.Find<Border>(Root, "MyLogo").Background = logo;
			Text("MyYouText", "You play as " + Clans.RegisteredGameName(clan.Tag, mine.Name) + (mine.Leader ? "  ·  leader" : mine.Moderator ? "  ·  moderator" : ""));

			Button discord      = Xaml.Find<Button>(Root, "MyDiscordButton");
			discord.IsEnabled   = clan.Discord.Length > 0;
			discord.ToolTip     = clan.Discord.Length > 0 ? clan.Discord : "No Discord link yet.";

			Xaml.Find<FrameworkElement>(Root, "LeaderPanel").Visibility = mine.Leader ? Visibility.Visible : Visibility.Collapsed;
			// Leader fields are filled only for leaders; for others they keep old values but stay
			// hidden.
			if (mine.Leader) {
				Text("InviteText", mine.Invite);
				Xaml.Find<ItemsControl>(Root, "MyServerList").ItemsSource = clan.Servers.ToList();

				TextBox serverBox = Xaml.Find<TextBox>(Root, "ServerBox");
				string ownAddress = ownServer();
				// Fills in this PC's own server only when the box is empty, an address is known
				// and it is not yet a clan server, so typed text is never replaced.
				if (serverBox.Text.Length == 0 && ownAddress != null && !clan.Servers.Contains(ownAddress)) serverBox.Text = ownAddress;
				Text("ServerHint", (clan.Servers.Count == 0 ? "Clan servers show the logo in the server list. " : "") + "Add from the PC that runs it, or put " + mine.Verify + " in its name, then press Add.");

				TextBox discordBox = Xaml.Find<TextBox>(Root, "EditDiscordBox");
				// Not overwritten while the user is typing in the box, since Show runs on every
				// Changed.
				if (!discordBox.IsKeyboardFocused) discordBox.Text = clan.Discord;

				Xaml.Find<Button>(Root, "RemoveLogoButton").Visibility = clan.Logo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			}

			Text("MembersLabel", "MEMBERS (" + clan.Members.Count + ")");
			// Action buttons show only to the leader and never on the leader's own row; the rank
			// button is dimmed for members who are not moderators.
			Xaml.Find<ItemsControl>(Root, "MemberList").ItemsSource = clan.Members.Select(delegate(string member) { return new MemberRow {
				Name  = member,
				TagText = "[" + clan.Tag + "]",
				Bare  = Clans.BaseName(clan.Tag, member),
				Note = (member == clan.Leader ? "  leader" : clan.Moderators.Contains(member) ? "  moderator" : "") + (member == mine.Name ? "  you" : ""),
				ActionsVisibility = mine.Leader && member != mine.Name ? Visibility.Visible : Visibility.Collapsed,
				RankTag    = "rank|"   + member,
				RankTip    = clan.Moderators.Contains(member) ? "Moderator (click to demote)" : "Make moderator",
				RankOpacity= clan.Moderators.Contains(member) ? 1.0 : 0.45,
				LeadTag    = "lead|"   + member,
				RemoveTag  = "remove|" + member
			}; }).ToList();
		}

		void PickNewLogo() {
			byte[] logo = AskLogo();
			// A cancelled or unreadable pick keeps the previous newLogo.
			if (logo != null) { newLogo = logo; ShowMine(); }
		}

		// Uses the given picture file as the logo of the clan to be made.
		public void UseLogo(string path) {
			// Unlike AskLogo, this does not catch errors from MakeLogo; they reach the caller.
			newLogo = Clans.MakeLogo(path);
			ShowMine();
		}

		byte[] AskLogo() {
			OpenFileDialog picker = new OpenFileDialog { Title = "Clan logo", Filter = "Pictures (*.png; *.jpg; *.jpeg; *.bmp; *.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
			// ShowDialog returns bool?, so a cancel or a null result both give null.
			if (picker.ShowDialog(launcher.Owner) != true) return null;

			try {
				return Clans.MakeLogo(picker.FileName);
			} catch (Exception error) {
				// The listed kinds of failure become a message and null; any other exception is
				// rethrown.
				if (error is IOException || error is NotSupportedException || error is System.IO.FileFormatException || error is UnauthorizedAccessException || error is ArgumentException) { Say("That picture cannot be read: " + error.Message); return null; }
				throw;
			}
		}

		string BaseName(string tag) {
			return Clans.BaseName(tag, playerName());
		}

		// Taking a clan name renames you to that name with the tag in front of
		// it, so the base name has to leave room for the tag. Refused before
		// sending.
		bool CanUsePlayerName(string tag) {
			int used  = BaseName(tag).Length;
			int room  = Clans.MaxBaseName(tag, null);

			// An empty base name is refused first, then one longer than the room MaxBaseName
			// allows for the tag.
			if (used == 0) { Say("Type your player name at the bottom first."); return false; }
			if (used > room) { Say("Shorten your player name to " + room + " characters to leave room for the clan tag and space."); return false; }

			return true;
		}

		// ---- forms -------------------------------------------------------

		void Create() {
			string tag     = Xaml.Find<TextBox>(Root, "NewTagBox").Text.Trim();
			string name    = Xaml.Find<TextBox>(Root, "NewNameBox").Text.Trim();
			// A null from Clans.Discord means the input is refused, while an empty string passes
			// and means no link.
			string discord = Clans.Discord(Xaml.Find<TextBox>(Root, "NewDiscordBox").Text);

			// Checks run in order, and the first failure is shown with nothing sent.
			if (!Clans.ValidTag(tag)) { Say("A clan tag is 2 to 4 letters or digits, like NX."); return; }
			if (name.Length < 3)      { Say("The name needs at least 3 characters."); return; }
			if (discord == null)      { Say("Use a Discord invite, like discord.gg/abc123."); return; }
			if (!CanUsePlayerName(tag)) return;

			Dictionary<string, object> body = new Dictionary<string, object> { { "tag", tag }, { "name", name }, { "discord", discord }, { "player", BaseName(tag) } };
			if (newLogo != null) body["logo"] = Convert.ToBase64String(newLogo);

			// The form is cleared only on success, so a failed call keeps the input for another
			// try.
			Send("create", body, delegate(Dictionary<string, object> answer) {
				newLogo = null;
				Xaml.Find<TextBox>(Root, "NewTagBox").Text     = "";
				Xaml.Find<TextBox>(Root, "NewNameBox").Text    = "";
				Xaml.Find<TextBox>(Root, "NewDiscordBox").Text = "";
				// Create and join pass Clans.KeyOf(answer) as the second argument, where Change
				// passes null.
				clans.Use(answer, Clans.KeyOf(answer));
				// The status reads clans.Mine right after Use, so it relies on Use having set
				// Mine.
				launcher.Status("Clan [" + clans.Mine.Clan.Tag + "] " + clans.Mine.Clan.Name + " made. You play as " + Clans.RegisteredGameName(clans.Tag, clans.Mine.Name) + ".");
			});
		}

		void Join() {
			string invite = Xaml.Find<TextBox>(Root, "InviteBox").Text.Trim();
			if (invite.Length == 0) { Say("Paste an invite code."); return; }

			// The tag is the part of the invite code before the dash.
			int split  = invite.IndexOf('-');
			// "NX-abc" gives "NX". No dash, or a dash at the start, gives an empty tag, which is
			// still checked by CanUsePlayerName.
			string tag = split > 0 ? invite.Substring(0, split) : "";
			if (!CanUsePlayerName(tag)) return;

			Send("join", new Dictionary<string, object> { { "invite", invite }, { "player", BaseName(tag) } }, delegate(Dictionary<string, object> answer) {
				Xaml.Find<TextBox>(Root, "InviteBox").Text = "";
				clans.Use(answer, Clans.KeyOf(answer));
				launcher.Status("You joined [" + clans.Mine.Clan.Tag + "] " + clans.Mine.Clan.Name + ". You play as " + Clans.RegisteredGameName(clans.Tag, clans.Mine.Name) + ".");
			});
		}

		void Leave() {
			if (clans.Mine == null) return;

			// The label is taken before sending, because Forget clears Mine before the status is
			// shown.
			string clan = "[" + clans.Mine.Clan.Tag + "] " + clans.Mine.Clan.Name;
			// One member or fewer means this leave deletes the clan, and the question says so.
			bool last   = clans.Mine.Clan.Members.Count <= 1;

			if (!Dialog.Ask(launcher.Owner,
				"Leave " + clan + "?",
				last ? "You are its last member, so the clan is deleted."
					 : clans.Mine.Leader ? "The member who joined first becomes the leader."
					 : "Coming back needs an invite code."))
				return;

			Send("leave", new Dictionary<string, object>(), delegate(Dictionary<string, object> answer) {
				clans.Forget();
				launcher.Status("You left " + clan + ".");
			});
		}

		void AddServer() {
			string address = Xaml.Find<TextBox>(Root, "ServerBox").Text.Trim();
			// A colon is required so the port is always given, and the address is then rewritten
			// from the parsed form.
			if (Game.ParseAddress(address) == null || address.IndexOf(':') < 0) {
				Say("A server address looks like 1.2.3.4:26001.");
				return;
			}
			// Sent as ip:port, the form the server list's addresses take (ClanDirectory.ClanOf).
			address = Game.ParseAddress(address).ToString();

			// The box is cleared through after, which runs only on success.
			Change("server", new Dictionary<string, object> { { "address", address } },
				address + " is a clan server now.",
				delegate { Xaml.Find<TextBox>(Root, "ServerBox").Text = ""; });
		}

		void SaveDiscord() {
			string discord = Clans.Discord(Xaml.Find<TextBox>(Root, "EditDiscordBox").Text);
			// Only null is refused; an empty link is saved and reported as a removal.
			if (discord == null) { Say("Use a Discord invite, like discord.gg/abc123."); return; }

			Change("edit", new Dictionary<string, object> { { "discord", discord } },
				discord.Length > 0 ? "Discord link saved." : "Discord link removed.");
		}

		void ChangeLogo() {
			byte[] logo = AskLogo();
			// The logo is sent as base64, while RemoveLogoButton sends an empty string for the
			// same key.
			if (logo != null) Change("edit", new Dictionary<string, object> { { "logo", Convert.ToBase64String(logo) } }, "New logo saved.");
		}

		// A leader change, then the answer is shown.
		void Change(string action, Dictionary<string, object> body, string done) {
			Change(action, body, done, null);
		}

		/// <summary>
		/// Passes null as the second argument of Use, unlike create and join.
		/// </summary>
		void Change(string action, Dictionary<string, object> body, string done, Action after) {
			Send(action, body, delegate(Dictionary<string, object> answer) {
				clans.Use(answer, null);
				launcher.Status(done);
				if (after != null) after();
			});
		}

		// ---- the call ------------------------------------------------------

		void Send(string action, Dictionary<string, object> body, Action<Dictionary<string, object>> done) {
			// Clicks made while a call is pending are dropped without a message.
			if (busy) return;
			busy = true;
			// Clears the last message when a new call starts.
			Say(null);
			Root.Cursor = Cursors.AppStarting;

			clans.Run(action, body, delegate(Dictionary<string, object> answer) {
				// busy is cleared before done runs. A ClanException thrown by done is shown, and
				// any other exception passes on.
				busy = false;
				Root.Cursor = null;
				try {
					done(answer);
				} catch (ClanException error) {
					Say(error.Message);
				}
			}, delegate(ClanException error) {
				busy = false;
				Root.Cursor = null;
				// NotMember drops the local clan state instead of showing the server's message.
				if (error.NotMember) {
					clans.Forget();
					Say("You are no longer in a clan.");
				} else {
					Say(error.Message);
				}
			});
		}

		void Say(string text) {
			// A null or empty text hides the line.
			message.Text       = text ?? "";
			message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Shown text, or "" while the line is hidden.
		/// </summary>
		public string Message { get { return message.Visibility == Visibility.Visible ? message.Text : ""; } }

		// The browser only goes to a real Discord address.
		void OpenDiscord(string link) {
			// A link that fails SafeDiscord is ignored silently; a browser that does not open gets
			// the link shown instead.
			if (Clans.SafeDiscord(link) && !Clans.OpenDiscord(link)) Say("No web browser opened. The link is " + link);
		}

		static Brush Brush(byte[] png) {
			BitmapSource picture  = Clans.Picture(png);
			// When Picture gives null, the brush is null and the Border has no background.
			return picture == null ? null : new ImageBrush(picture) { Stretch = System.Windows.Media.Stretch.UniformToFill };
		}

		static bool Copy(string text) {
			try {
				// Clipboard.SetText throws ExternalException when the clipboard cannot be opened;
				// this returns false and the invite status is then skipped.
				Clipboard.SetText(text);
				return true;
			} catch (System.Runtime.InteropServices.ExternalException) {
				return false;
			}
		}

		static string Count(int n, string what) {
			// Count(1, "clan") gives "1 clan" and Count(0, "clan") gives "0 clans"; the invariant
			// culture keeps the digits plain.
			return n.ToString(CultureInfo.InvariantCulture) + " " + what + (n == 1 ? "" : "s");
		}

		void Text(string name, string text) {
			Xaml.Find<TextBlock>(Root, name).Text = text;
		}
	}
}
