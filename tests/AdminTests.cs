/*
 * Drives the plug-in's admin side through the shared world fixture: the raven-sending window,
 * muting, the raven console command, the server's admin checks, the limit on reactive ravens near
 * a group, and the sharing of a hero's raven with other players. Other players are faked as ZNet
 * peers with their own uid, host name and position, and their calls are fed in with
 * ZRoutedRpc.Receive under those uids. What the game sends is read from ZRoutedRpc's outbox,
 * counting only calls queued after this test's instance was built. Dispose puts the game back to a
 * lone host with no peers, no admin hosts and the mute flags as they were, so each test starts
 * from the same state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("world")]
    public sealed class AdminTests : IDisposable
    {
        /// <summary>
        /// Uids of the faked server and of two other players. Incoming calls carry one of them as
        /// the sender, and a sent call names a peer's uid as its target.
        /// </summary>
        private const long Server = 900L, Astrid = 555L, Bjorn = 556L;
        private readonly World _world;
        private readonly Ravens _ravens;
        private readonly bool _adminByServer = Mute.AdminByServer;
        /// <summary>
        /// xUnit builds a new instance for each test, so this count is taken as each test starts.
        /// Sent skips that many entries, so calls queued by earlier tests are never matched.
        /// </summary>
        private readonly int _outbox = ZRoutedRpc.instance.m_outbox.Count;
        private Player P => _world.Player;

        public AdminTests(World world)
        {
            _world = world;
            _ravens = new Ravens(world);
        }

        public void Dispose()
        {
            if (Plugin.Instance.WindowOpen) World.Gui("Закрити");
            // Back to being the server, with no faked peers, no admin hosts, and the mute flags
            // restored.
            ZNet.instance.m_isServer = true;
            ZNet.instance.m_peers.Clear();
            ZNet.instance.m_adminList.Clear();
            Mute.AdminByServer = _adminByServer;
            Mute.SelfMuted = false;
            Loop.Run(6f);
            // Grants on Group is reached by name through Harmony's Traverse, which also reads
            // non-public fields. It is emptied so grants made in one test do not carry into the
            // next.
            Traverse.Create(typeof(Group)).Field("Grants").GetValue<IList>().Clear();
            _ravens.Dispose();
            _world.Clear();
        }

        /// <summary>Another player connected to this server (or the server this game is a client of).</summary>
        private static void Peer(string name, long uid, string host, bool server = false, Vector3 at = default)
        {
            // The socket's host name is what the tests put into m_adminList: adding bjorn-host
            // makes Bjorn an admin below. m_refPos is where the peer stands and is the origin
            // unless given.
            ZNet.instance.m_peers.Add(new ZNetPeer(new ZSocket(host), server)
            {
                m_uid = uid, m_playerName = name, m_characterID = new ZDOID(uid, 1U), m_refPos = at
            });
        }

        /// <summary>This game becomes a client of a server that says whether the hero is an admin.</summary>
        private static void Client(bool admin)
        {
            // The game turns client and gains a server peer before the state message arrives from
            // Server's uid. The last packed value is the admin flag, so Client(false) gives a
            // non-admin client.
            ZNet.instance.m_isServer = false;
            Peer("", Server, "server", true);
            ZRoutedRpc.instance.Receive(Server, "WeldaVex_MuteState", Ravens.Package(false, admin));
        }

        /// <summary>Calls sent to other peers since the test began.</summary>
        private ZRoutedRpc.Outgoing[] Sent(string method) =>
            ZRoutedRpc.instance.m_outbox.Skip(_outbox).Where(o => o.m_method == method).ToArray();

        /// <summary>The package of a sent call, as its receiver reads it.</summary>
        private static ZPackage Pkg(ZRoutedRpc.Outgoing o) => new ZPackage(((ZPackage)o.m_parameters[0]).GetArray());

        /// <summary>
        /// Reads the first string of a sent call, which for a reply is its text. Pkg builds a new
        /// package from the sent bytes, so reading starts at the first value, as it would for the
        /// receiver.
        /// </summary>
        private static string Text(ZRoutedRpc.Outgoing o) => Pkg(o).ReadString();

        [Fact]
        public void InsertOpensTheSendRavenWindowAndSendsMuninToTheChosenPlayer()
        {
            World.Tap(KeyCode.Insert);
            Assert.Contains("Надіслати ворона", GUI.Drawn);
            World.Gui("Tester");
            World.Gui("Мунін");
            World.Gui("Випадкові фрази");
            // GUI.Drawn lists what was drawn in order, so the item right after this label is taken
            // as the text in the topic field. The landed Munin must later carry exactly that as
            // its topic.
            string title = GUI.Drawn[GUI.Drawn.IndexOf("Над головою (порожньо — випадкова фраза Муніна):") + 1];
            string[] drawn = World.Gui("Надіслати: Tester");
            Assert.Contains("Мунін вирушив.", drawn);
            World.Gui("Хугін");
            Loop.Run(2f);
            Raven munin = Ravens.Bird(true);
            Assert.True(Ravens.Landed(munin));
            Assert.Equal(title, Plugin.CurrentText(munin).m_topic);
        }

        [Fact]
        public void ANonAdminClientPressingInsertIsToldTheWindowIsTheAdminsOnly()
        {
            // As a non-admin client the window must stay shut and a message must appear instead.
            // The message count is taken just before, so only new messages are checked.
            Client(false);
            int shown = MessageHud.Shown.Count;
            World.Tap(KeyCode.Insert);
            Assert.False(Plugin.Instance.WindowOpen);
            Assert.Contains("Панель воронів — лише для адміна сервера", World.MessagesSince(shown));
        }

        [Fact]
        public void TheServerSendsNoRavenForANonAdminOrToAMutedPlayerAndAClientSentVisitIsIgnored()
        {
            Peer("Astrid", Astrid, "astrid-host", at: P.transform.position);
            Peer("Bjorn", Bjorn, "bjorn-host", at: P.transform.position);
            ZNet.instance.m_adminList.Add("bjorn-host");
            // Astrid's host is not in the admin list, so her request for a raven to Bjorn gets one
            // refusal reply and no visit is sent.
            ZRoutedRpc.instance.Receive(Astrid, "WeldaVex_Request", Ravens.Package(Bjorn, false, "", "", false));
            Assert.Equal("Сервер відмовив: тебе немає в adminlist.txt.", Text(Sent("WeldaVex_Reply").Single()));
            Assert.Empty(Sent("WeldaVex_Visit"));

            // Bjorn's host is in the admin list, so his request for a Munin to Astrid sends one
            // visit targeted at her, followed by a reply that Munin set out.
            ZRoutedRpc.instance.Receive(Bjorn, "WeldaVex_Request", Ravens.Package(Astrid, true, "Гей", "", false));
            Assert.Equal(Astrid, Sent("WeldaVex_Visit").Single().m_target);
            Assert.Equal("Мунін вирушив.", Text(Sent("WeldaVex_Reply").Last()));

            // A visit that comes from Astrid, a plain peer and not the server, must not bring a
            // raven here within two seconds.
            ZRoutedRpc.instance.Receive(Astrid, "WeldaVex_Visit", Ravens.Package(false, "Чужий", "", false));
            Loop.Run(2f);
            Assert.False(Ravens.Landed(Ravens.Bird(false)));
        }

        [Fact]
        public void MutingTheHeroInTheWindowWritesTheListAndNoRavenIsSentToHim()
        {
            // The mute list sits in the plug-in's folder under the BepInEx config path. Each line
            // holds a host, two spaces and a comment with the player's name, as in "host  #
            // Tester" for the hero.
            string file = Path.Combine(Paths.ConfigPath, Plugin.Name, "muted_players.txt");
            World.Tap(KeyCode.Insert);
            World.Gui("Tester");
            string[] drawn = World.Gui("без воронів");
            Assert.Contains("host  # Tester", File.ReadAllLines(file));
            Assert.True(Mute.SelfMuted);
            Assert.Contains("Tester: ворони вимкнені.", drawn);
            Assert.Contains("Tester: ворони вимкнені", drawn);

            // The hero asks this server for a raven to his own session. Because he is muted, the
            // request is refused and no Hugin lands within two seconds.
            ZRoutedRpc.instance.Receive(ZDOMan.GetSessionID(), "WeldaVex_Request", Ravens.Package(ZDOMan.GetSessionID(), false, "", "", false));
            Assert.Contains("Цьому гравцю ворони вимкнені (галочка «без воронів»).", World.Gui("Хугін"));
            Assert.False(Ravens.LandsWithin(Ravens.Bird(false), 2f));

            // Toggling the box again unmutes him: the line leaves the file and the flag is
            // cleared.
            Assert.Contains("Tester: ворони знову прилітають.", World.Gui("без воронів"));
            Assert.DoesNotContain("host  # Tester", File.ReadAllLines(file));
            Assert.False(Mute.SelfMuted);
        }

        [Fact]
        public void TheServerMutesOnlyForAnAdminAndOnlyAPlayerItKnows()
        {
            Peer("Astrid", Astrid, "astrid-host");
            World.Tap(KeyCode.Insert);
            // Astrid is not an admin, so her attempt to mute the hero is refused and he stays
            // unmuted.
            ZRoutedRpc.instance.Receive(Astrid, "WeldaVex_MuteSet", Ravens.Package(ZDOMan.GetSessionID(), true));
            Assert.Equal("Сервер відмовив: тебе немає в adminlist.txt.", Text(Sent("WeldaVex_Reply").Single()));
            Assert.False(Mute.SelfMuted);

            // Uid 777 matches neither a peer nor the hero, so even the hero's own request is
            // answered with player not found.
            ZRoutedRpc.instance.Receive(ZDOMan.GetSessionID(), "WeldaVex_MuteSet", Ravens.Package(777L, true));
            Assert.Contains("Гравця не знайдено на сервері.", World.Gui("Хугін"));
        }

        [Fact]
        public void TheRavenCommandSendsAQuickHuginAndAWaitingMunin()
        {
            // The quick Hugin must land within three seconds with its exclamation mark hidden. By
            // contrast, visit M brings a Munin that lands with the mark shown.
            Assert.Contains("Хугін (швидкий) летить до тебе.", World.Console("raven quick"));
            Assert.True(Ravens.LandsWithin(Ravens.Bird(false), 3f));
            Assert.False(Ravens.Bird(false).m_exclamation.activeSelf);
            Assert.Contains("Мунін (звичайний) летить до тебе.", World.Console("raven visit M"));
            Assert.True(Ravens.LandsWithin(Ravens.Bird(true), 3f));
            Assert.True(Ravens.Bird(true).m_exclamation.activeSelf);
        }

        [Fact]
        public void TheRavenCommandRefusesANonAdminAndAHeroNotInTheWorldAndHelpsWithAnUnknownWord()
        {
            // An unknown word gets the usage text, which lists the raven quick form among others.
            Assert.Contains(World.Console("raven fly"), l => l.Contains("raven quick [hugin|munin]"));
            // With no local player the command is refused. The finally block restores the hero, so
            // the client check below and later tests still have him.
            Player.m_localPlayer = null;
            try { Assert.Equal("raven: персонаж ще не в світі", World.Console("raven diary").Single()); }
            finally { P.SetLocalPlayer(); }
            Client(false);
            Assert.Equal("raven: лише для адміна сервера", World.Console("raven quick").Single());
        }

        [Fact]
        public void TheRavenCommandForANamedPlayerGoesThroughTheServerAndItsAnswerComesBack()
        {
            Peer("Astrid", Astrid, "astrid-host");
            // The hero is the server here, so a command for a named player goes out as one
            // AdminRun call to Astrid. It carries the asker's session id first and then the
            // command word.
            Assert.Equal("raven: надіслано гравцю Astrid…", World.Console("raven diary @Astrid").Single());
            ZRoutedRpc.Outgoing run = Sent("RavenWatch_AdminRun").Single();
            Assert.Equal(Astrid, run.m_target);
            ZPackage pkg = Pkg(run);
            Assert.Equal(ZDOMan.GetSessionID(), pkg.ReadLong());
            Assert.Equal("diary", pkg.ReadString());

            // Astrid's answer must show both as the console's last line and among the chat lines
            // added since this count.
            int chat = Chat.instance.m_chatBuffer.Count;
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_AdminOut", Ravens.Package("[Astrid] Щоденник: 3 замірів"));
            Assert.Equal("[Astrid] Щоденник: 3 замірів", global::Console.instance.m_chatBuffer.Last());
            Assert.Contains("[Astrid] Щоденник: 3 замірів", Chat.instance.m_chatBuffer.Skip(chat));
        }

        [Fact]
        public void TheServerRunsANamedCommandOnlyForAnAdminAndAPlayerRunsOnlyWhatTheServerSends()
        {
            Peer("Astrid", Astrid, "astrid-host");
            Peer("Bjorn", Bjorn, "bjorn-host");
            ZNet.instance.m_adminList.Add("bjorn-host");
            // The command names the hero, Tester, as its player. Astrid is not an admin, so she
            // gets only the refusal back.
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_AdminCmd", Ravens.Package("Tester", "quick"));
            Assert.Equal("raven: сервер відмовив — тебе немає в adminlist.txt", Text(Sent("RavenWatch_AdminOut").Single()));

            // Bjorn is an admin, so the diary runs for Tester and its output goes back to Bjorn
            // alone, tagged with the player's name.
            ZRoutedRpc.instance.Receive(Bjorn, "RavenWatch_AdminCmd", Ravens.Package("Tester", "diary"));
            ZRoutedRpc.Outgoing answer = Sent("RavenWatch_AdminOut").Last();
            Assert.Equal(Bjorn, answer.m_target);
            Assert.StartsWith("[Tester] Щоденник:", Text(answer));

            // An AdminRun from Astrid does not come from the server, so its quick command must not
            // bring a Hugin within two seconds.
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_AdminRun", Ravens.Package(Astrid, "quick"));
            Assert.False(Ravens.LandsWithin(Ravens.Bird(false), 2f));
        }

        [Fact]
        public void NoReactiveRavenComesWhenTwoPlayersCloseByHadOneLately()
        {
            // A zero Munin chance leaves Hugin as the reactive raven. The diary events are cleared
            // so only this test's triggers count.
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            World.Set("5. Raven items", "Own lines per 10 minutes", 20f);
            Diary.ClearEvents();
            // Astrid and Bjorn ask from 10 m and 20 m away and both count. The hero's near-death
            // then brings no Hugin in 70 seconds, and the log says the group was already visited.
            Ask(Astrid, 10f);
            Ask(Bjorn, 20f);
            int log = BepInEx.Logging.Logger.Lines.Count;
            _ravens.NearDeath(P);
            Assert.False(Ravens.LandsWithin(Ravens.Bird(false), 70f));
            Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(log), l => l.Contains("Hugin skips (group already visited)"));
        }

        [Fact]
        public void APlayerBeyondTheGroupRadiusDoesNotCountTowardTheLimit()
        {
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            World.Set("5. Raven items", "Own lines per 10 minutes", 20f);
            Diary.ClearEvents();
            Ask(Astrid, 10f);
            // This setup matches the test above, except that Bjorn asks from 60 m. Only Astrid's
            // ask counts, one is not enough to block, and a Hugin comes within 70 seconds.
            Ask(Bjorn, 60f);
            _ravens.NearDeath(P);
            Assert.True(Ravens.LandsWithin(Ravens.Bird(false), 70f));
        }

        [Fact]
        public void AReactiveRavenStillComesWhenTheServerDoesNotAnswerTheGroupQuestion()
        {
            World.Set("3. Reactive Hugin", "Munin chance percent", 0);
            World.Set("5. Raven items", "Own lines per 10 minutes", 20f);
            Diary.ClearEvents();
            // As an admin client whose server never answers the group question, the raven must
            // still come within 80 seconds, and exactly one ask goes out.
            Client(true);
            _ravens.NearDeath(P);
            Assert.True(Ravens.LandsWithin(Ravens.Bird(false), 80f));
            Assert.Single(Sent("RavenWatch_ReactAsk"));
        }

        /// <summary>Another player, this far from the hero, asks the server for a reactive raven.</summary>
        private void Ask(long uid, float metres)
        {
            // The asking player stands this many metres along the x axis from the hero.
            ZRoutedRpc.instance.Receive(uid, "RavenWatch_ReactAsk", Ravens.Package(P.transform.position + Vector3.right * metres));
        }

        [Fact]
        public void NearbyPlayersAreToldOfTheHerosRavenItsWordsAndItsLeaving()
        {
            Peer("Astrid", Astrid, "astrid-host");
            World.Console("raven visit");
            // Six seconds let the Hugin arrive. With Astrid connected, its appearance is sent
            // once, carrying the owner's name, a false Munin flag, the raven's position, its
            // rotation (read and skipped) and its topic.
            Loop.Run(6f);
            Raven hugin = Ravens.Bird(false);
            ZPackage show = Pkg(Sent("RavenWatch_ShareShow").Single());
            Assert.Equal("Tester", show.ReadString());
            Assert.False(show.ReadBool());
            Assert.Equal(hugin.transform.position, show.ReadVector3());
            show.ReadQuaternion();
            Assert.Equal(Plugin.CurrentText(hugin).m_topic, show.ReadString());
            // Heartbeats are sent while the raven stays.
            Assert.NotEmpty(Sent("RavenWatch_ShareAlive"));

            string text = Plugin.CurrentText(hugin).m_text;
            // Talking to the raven sends its words once: the topic first (skipped), then the text
            // the hero sees.
            hugin.Interact(P, false, false);
            ZPackage say = Pkg(Sent("RavenWatch_ShareSay").Single());
            say.ReadString();
            Assert.Equal(text, say.ReadString());
            // Twelve more seconds see the raven leave, sent as one hide call. Every appearance
            // call went to everybody, not to Astrid alone.
            Loop.Run(12f);
            Assert.Single(Sent("RavenWatch_ShareHide"));
            Assert.All(Sent("RavenWatch_ShareShow"), o => Assert.Equal(ZRoutedRpc.Everybody, o.m_target));
        }

        [Fact]
        public void AnotherPlayersRavenShowsAsACopyWithAMapPinAndItsWordsInChat()
        {
            Peer("Astrid", Astrid, "astrid-host");
            Vector3 at = P.transform.position + Vector3.right * 20f;
            // Astrid's Munin appears 20 m away. A copy object must stand at the sent position, and
            // a pin named for the raven and its owner is added with the Icon3 type.
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_ShareShow", Ravens.Package("Astrid", true, at, Quaternion.identity, "Згадай"));
            Loop.Run(1f);
            GameObject copy = GameObject.Find("RavenWatch_SharedRaven");
            Assert.Equal(at, copy.transform.position);
            Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "Мунін \u2192 Astrid");
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);

            int chat = Chat.instance.m_chatBuffer.Count;
            // Her raven's words must reach chat as the topic, a dash and the text, and must also
            // appear on the copy's cards.
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_ShareSay", Ravens.Package("Згадай", "Ти падав тут."));
            Assert.Contains(Chat.instance.m_chatBuffer.Skip(chat), l => l.Contains("Мунін \u2192 Astrid") && l.EndsWith("Згадай \u2014 Ти падав тут."));
            Assert.Contains(Ravens.Cards(copy), c => c.Contains("Ти падав тут."));

            // Hiding removes the pin at once, and the copy must be gone within four seconds. The
            // check uses ==, which for a Unity object is true once it is destroyed.
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_ShareHide", new ZPackage());
            Assert.DoesNotContain(pin, Minimap.instance.m_pins);
            Loop.Run(4f);
            Assert.True(copy == null);
        }

        [Fact]
        public void ACopyIsOnlyMadeForAFarRavensPinAndGoesWhenItsHeartbeatStops()
        {
            Peer("Astrid", Astrid, "astrid-host");
            Peer("Bjorn", Bjorn, "bjorn-host");
            // A raven 150 m away gets a pin but no copy. A show call from this game's own session
            // gets neither.
            ZRoutedRpc.instance.Receive(Astrid, "RavenWatch_ShareShow", Ravens.Package("Astrid", false, P.transform.position + Vector3.right * 150f, Quaternion.identity, "Далеко"));
            ZRoutedRpc.instance.Receive(ZDOMan.GetSessionID(), "RavenWatch_ShareShow", Ravens.Package("Tester", false, P.transform.position, Quaternion.identity, "Своє"));
            Loop.Run(1f);
            Assert.Null(GameObject.Find("RavenWatch_SharedRaven"));
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Хугін \u2192 Astrid");
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "Хугін \u2192 Tester");

            // Bjorn's raven 5 m away sends a single heartbeat. Its copy is still there 10 s later,
            // but after 20 s without another heartbeat both the copy and its pin are gone.
            ZRoutedRpc.instance.Receive(Bjorn, "RavenWatch_ShareShow", Ravens.Package("Bjorn", false, P.transform.position + Vector3.right * 5f, Quaternion.identity, "Близько"));
            ZRoutedRpc.instance.Receive(Bjorn, "RavenWatch_ShareAlive", new ZPackage());
            Loop.Run(10f);
            Assert.NotNull(GameObject.Find("RavenWatch_SharedRaven"));
            Loop.Run(10f);
            Assert.Null(GameObject.Find("RavenWatch_SharedRaven"));
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "Хугін \u2192 Bjorn");
        }
    }
}
