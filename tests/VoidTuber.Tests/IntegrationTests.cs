/*
 * Runs the program against local servers started through Server (Twitch, OBS, Discord), against
 * OSC on loopback UDP, and against pactl, pw-cli and pw-link scripts placed first on PATH. Most
 * tests follow the same pattern. They build a GraphData with Sets and save it before Boot so the
 * runner loads it at start. Then they cause an outside event and wait with TestApp.Until for a
 * global variable, or for a line the server reports through Saw. Env objects must be created
 * before the TestApp boots, because the clients read their endpoints when they start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using VTuber.Graph;
using VTuber.Runtime;
using VTuber.Tracking;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// Jobs 24-28: Twitch, OBS and Discord against the stand-ins in stubs/Servers, VRChat OSC on
    /// loopback UDP, and the VRChat voice mix with fake PipeWire tools on PATH.
    public class IntegrationTests
    {
        // ---- helpers ----

        /// A graph whose trigger (with one setting) sets a global variable when it fires.
        static void Sets(GraphData g, string trigger, string key, string value, string variable, string text) =>
            g.Chain(key != null ? g.AddNode(trigger, key, value) : g.AddNode(trigger), g.AddNode("data.set", "name", variable, "value", text));

        /// <summary>
        /// Posts the body as text to the server's path and asserts a success status; used for the
        /// Twitch /inject and /reconnect endpoints.
        /// </summary>
        static void Post(Server srv, string path, string body)
        {
            using var http = new HttpClient();
            Assert.True(http.PostAsync($"http://127.0.0.1:{srv.Port}{path}", new StringContent(body)).Result.IsSuccessStatusCode);
        }

        /// Points the program's EventSub client at the Twitch stand-in.
        static Env TwitchEnv(Server srv) => new Env(("VTL_EVENTSUB_WS", $"ws://127.0.0.1:{srv.Port}/ws"),
                                                    ("VTL_EVENTSUB_SUBS", $"http://127.0.0.1:{srv.Port}/helix/eventsub/subscriptions"));

        /// <summary>
        /// Returns null for an unset variable, so Until comparisons stay false instead of throwing.
        /// </summary>
        static string Global(TestApp t, string name) => t.App.graphs.Globals.TryGetValue(name, out var v) ? v : null;

        /// A dance folder the MMD player accepts: one bone key and ten seconds of silent music.
        static void Dance(TestApp t, string title)
        {
            // Creates dances/<title> under the test data folder. Several tests need a dance whose
            // title matches their settings.
            var dir = Directory.CreateDirectory(Path.Combine(t.DataFolder("dances"), title)).FullName;
            File.WriteAllBytes(Path.Combine(dir, "motion.vmd"), Vmd(new[] { ("835a8393835e815b", 0, Quaternion.identity) }));   // センター
            File.WriteAllBytes(Path.Combine(dir, "song.wav"), Wav(10, 8000));
        }

        // ---- job 24: Twitch EventSub ----

        [Fact]
        public void TwitchMockConnectsAndEachEventFiresItsTrigger()
        {
            // Port 0 lets the server take a free port, which the test reads back through srv.Port.
            using var srv = new Server("twitch", "--port", "0");
            // Must be in place before the TestApp below boots, since the client reads these
            // endpoints when it connects.
            using var env = TwitchEnv(srv);
            using var t = new TestApp(boot: false);
            var g = new GraphData { name = "Twitch" };
            // Each Sets call adds a trigger with one setting and a data.set. The placeholders in
            // the text are filled from the event's values.
            Sets(g, "trigger.redeem", "reward", "Hydrate", "redeem", "{user} {reward} {input}");
            Sets(g, "trigger.command", "command", "!dance", "command", "{user} {arg1}");
            Sets(g, "trigger.bits", "min", "100", "bits", "{user} {amount}");
            Sets(g, "trigger.follow", null, null, "follow", "{user}");
            Sets(g, "trigger.sub", "kind", "new", "sub", "{user} {tier}");
            Sets(g, "trigger.raid", "min", "10", "raid", "{user} {viewers}");
            g.Save();
            t.Boot();   // twitchAutoConnect is on by default and the mock counts as logged in
            var twitch = t.App.twitch;
            Assert.True(TestApp.Until(() => twitch.Connected), twitch.Status);
            // The exact status the client reports once it is connected and subscribed.
            Assert.Equal("Connected as mock (8 event types)", twitch.Status);

            // Wraps an event in the notification shape the server forwards: a subscription type
            // plus the event object.
            void Inject(string type, string ev) => Post(srv, "/inject", "{\"subscription\":{\"type\":\"" + type + "\"},\"event\":" + ev + "}");
            Inject("channel.channel_points_custom_reward_redemption.add", "{\"user_name\":\"Ann\",\"user_input\":\"water\",\"reward\":{\"id\":\"r1\",\"title\":\"Hydrate\",\"cost\":50}}");
            // "!Dance slow" matches the command !dance despite the capital letter, and arg1
            // becomes slow.
            Inject("channel.chat.message", "{\"chatter_user_name\":\"Bob\",\"chatter_user_id\":\"7\",\"broadcaster_user_id\":\"12345\",\"message\":{\"text\":\"!Dance slow\"},\"badges\":[]}");
            Inject("channel.cheer", "{\"user_name\":\"Cy\",\"is_anonymous\":false,\"bits\":500,\"message\":\"Cheer500\"}");
            Inject("channel.follow", "{\"user_name\":\"Di\"}");
            // tier "2000" is expected to come out as {tier} = "2", as the want table shows.
            Inject("channel.subscribe", "{\"user_name\":\"Ed\",\"tier\":\"2000\",\"is_gift\":false}");
            Inject("channel.raid", "{\"from_broadcaster_user_name\":\"Fay\",\"viewers\":42}");
            var want = new Dictionary<string, string> { ["redeem"] = "Ann Hydrate water", ["command"] = "Bob slow", ["bits"] = "Cy 500",
                                                        ["follow"] = "Di", ["sub"] = "Ed 2", ["raid"] = "Fay 42" };
            // On failure, the message lists every variable's current value.
            Assert.True(TestApp.Until(() => want.All(kv => Global(t, kv.Key) == kv.Value)),
                string.Join(", ", want.Keys.Select(k => k + "=" + Global(t, k))));

            // Connected turns false at once; the server's log line about dropped subscriptions can
            // come later.
            twitch.Disconnect();
            Assert.False(twitch.Connected);
            Assert.True(TestApp.Until(() => srv.Saw("subscription(s) dropped")));
        }

        /// Twitch's session_reconnect: the client moves to the new URL without subscribing again,
        /// and an event after the move fires its trigger once.
        [Fact]
        public void TwitchReconnectMovesTheSessionAndEventsStillFireOnce()
        {
            using var srv = new Server("twitch", "--port", "0");
            using var env = TwitchEnv(srv);
            using var t = new TestApp(boot: false);
            var g = new GraphData { name = "Count" };
            Sets(g, "trigger.follow", null, null, "follows", "1");
            // nodes[1] is the data.set node, the second node Sets adds. With mode add, a doubled
            // delivery would turn follows into 2 instead of 1.
            g.nodes[1].Set("mode", "add");
            g.Save();
            t.Boot();
            Assert.True(TestApp.Until(() => t.App.twitch.Connected), t.App.twitch.Status);
            // Asks the server to move the session; the client's switch shows up as the
            // "reconnected (keepalive" line.
            Post(srv, "/reconnect", "");
            Assert.True(TestApp.Until(() => srv.Saw("reconnected (keepalive")));
            Post(srv, "/inject", "{\"subscription\":{\"type\":\"channel.follow\"},\"event\":{\"user_name\":\"Di\"}}");
            Assert.True(TestApp.Until(() => Global(t, "follows") == "1"));
            // Thirty more frames give a second delivery of the event time to show up before the
            // count is checked again.
            TestApp.Frames(30);
            Assert.Equal("1", Global(t, "follows"));
            Assert.True(t.App.twitch.Connected);
            // A 409 from the server would mean the client tried to subscribe again after the move.
            Assert.False(srv.Saw("-> 409"));
        }

        // ---- job 25: OBS ----

        [Fact]
        public void ObsLogsInSwitchesScenesAndSourcesAndReportsSceneChanges()
        {
            // Password pw, with scenes given as scene:sources pairs separated by semicolons. Main
            // holds Cam and Chat; BRB holds Logo.
            using var srv = new Server("obs", "--port", "0", "--password", "pw", "--scenes", "Main:Cam,Chat;BRB:Logo");
            // Unbooted so the graph is saved first. The settings turn OBS on with the server's
            // port and password.
            using var t = new TestApp("{\"obsEnabled\":true,\"obsPort\":" + srv.Port + ",\"obsPassword\":\"pw\"}", boot: false);
            var g = new GraphData { name = "Obs" };
            var call = g.AddNode("trigger.call", "name", "break");
            // One call trigger feeds two actions: switch to BRB, and hide Chat in Main.
            g.Chain(call, g.AddNode("obs.scene", "scene", "BRB"));
            g.Chain(call, g.AddNode("obs.source", "scene", "Main", "source", "Chat", "mode", "hide"));
            Sets(g, "trigger.obsScene", "scene", "Main", "back", "{scene}");
            g.Save();
            t.Boot();
            var obs = t.App.obs;
            Assert.True(TestApp.Until(() => obs.Connected && obs.Scenes.Count > 0), obs.Status);
            Assert.Equal(new[] { "Main", "BRB" }, obs.Scenes);
            Assert.Equal("Main", obs.CurrentScene);

            // Fire returns how many triggers matched, here 1.
            Assert.Equal(1, t.App.graphs.Fire("trigger.call", new Dictionary<string, string> { ["trigger"] = "break" }));
            Assert.True(TestApp.Until(() => obs.CurrentScene == "BRB" && srv.Saw("\"Chat\" -> hidden")), obs.CurrentScene);
            // A scene change made on the server side must reach the obsScene trigger, which stores
            // the new scene in back.
            srv.Command("scene Main");
            Assert.True(TestApp.Until(() => Global(t, "back") == "Main"));

            // Reconnecting with a wrong password must end in an authentication failure and a
            // disconnected client.
            obs.password = "wrong";
            obs.Connect();
            Assert.True(TestApp.Until(() => obs.Status.Contains("Authentication failed")), obs.Status);
            Assert.False(obs.Connected);
        }

        // ---- job 26: Discord presence ----

        [Fact]
        public void DiscordPresenceShowsTheAvatarThenTheDance()
        {
            using var t = new TestApp("{\"discordEnabled\":true}", boot: false);
            // The server listens on a socket named discord-ipc-0 in the app's runtime folder. It
            // starts after TestApp is created and before the avatar loads.
            using var srv = new Server("discord", "--path", Path.Combine(t.Runtime, "discord-ipc-0"));
            Dance(t, "Snow");
            LoadAvatar(t);
            // Presence first names the loaded avatar, Mika, from TestAvatar's default file.
            Assert.True(TestApp.Until(() => srv.Saw("activity (pid") && srv.Saw("As Mika |")), t.App.discord.Status);
            Assert.True(t.App.discord.Connected);
            // Playing the dance must replace the avatar line with the dance title.
            t.App.mmd.Play(t.App.mmd.Dances[0]);
            Assert.True(TestApp.Until(() => srv.Saw("Dancing: Snow | MMD dance")), t.App.mmd.Status);
        }

        // ---- job 27: VRChat OSC ----

        [Fact]
        public void VrchatOscSendsTrackersParamsDanceAndPuppetAndTakesParamsAndDances()
        {
            // The app sends tracker and parameter OSC to this free port, where rx listens.
            int outPort = TestApp.FreePort();
            using var t = new TestApp("{\"vrcTrackers\":true,\"vrcTrackersPort\":" + outPort + ",\"vrcMirrorParams\":true,\"vrcReceive\":true}", boot: false);
            using var rx = new OscReceiver(outPort);
            var seen = new Dictionary<string, float>();
            // Drains everything received, keeping the last argument of each address as a float so
            // the latest message wins. It then checks one address against v.
            bool Seen(string address, float v) { rx.Drain(m => seen[m.address] = m.F(m.args.Length - 1)); return seen.TryGetValue(address, out var f) && f == v; }
            Dance(t, "Snow");
            // Maps dance id 3 to Snow, so an incoming VTL/Dance 3 plays that dance.
            File.WriteAllText(Path.Combine(t.Config, "vrchat-dances.json"), "{\"dances\":[{\"id\":3,\"title\":\"Snow\"}]}");
            // Pairs the muscle "Spine Front-Back" with the outgoing parameter VTL/Spine for puppet
            // mode.
            File.WriteAllText(Path.Combine(t.Config, "vrchat-puppet.json"), "{\"muscles\":[\"Spine Front-Back\"],\"parameters\":[\"VTL/Spine\"]}");
            var g = new GraphData { name = "Hat" };
            // When the avatar loads, the avatar trigger sets Hat to 1, which the app must mirror
            // out as /avatar/parameters/Hat.
            g.Chain(g.AddNode("trigger.avatar"), g.AddNode("avatar.param", "name", "Hat", "value", "1"));
            g.Save();
            var root = TestAvatar.Build("Mika");
            // Declares Hat (bool) and Mood (float) as expression parameters on the avatar before
            // it is written.
            root.AddComponent<VTAnimatorData>().parameters = new[]
            {
                new VTAnimatorData.Param { name = "Hat", type = VTAnimatorData.ParamType.Bool, expression = true },
                new VTAnimatorData.Param { name = "Mood", type = VTAnimatorData.ParamType.Float, expression = true },
            };
            LoadAvatar(t, root);
            Assert.True(TestApp.Until(() => Seen("/avatar/parameters/Hat", 1) && seen.ContainsKey("/tracking/trackers/1/position")
                                            && seen.ContainsKey("/tracking/trackers/head/rotation")));

            // The received Mood goes into fx, and VTL/Dance 3 starts Snow. The app then reports
            // VTL/Dance 3 back out.
            SendUdp(t.VrcReceivePort, Osc("/avatar/parameters/Mood", 0.5f), Osc("/avatar/parameters/VTL/Dance", 3));
            Assert.True(TestApp.Until(() => t.App.fx.Get("Mood") == 0.5f && t.App.mmd.Playing != null), t.App.mmd.Status);
            Assert.Equal("Snow", t.App.mmd.Playing.title);
            Assert.True(TestApp.Until(() => Seen("/avatar/parameters/VTL/Dance", 3)));

            // Changing the setting alone does nothing here; ApplyTrackers applies it, after which
            // VTL/Puppet 1 and the puppet parameters are sent.
            t.App.settings.vrcPuppet = true;
            t.App.ApplyTrackers();
            Assert.True(TestApp.Until(() => Seen("/avatar/parameters/VTL/Puppet", 1) && seen.ContainsKey("/avatar/parameters/VTL/Spine")
                                            && seen.ContainsKey("/avatar/parameters/VTL/RYaw")));
        }

        // ---- job 28: VRChat voice mix ----

        [Fact]
        public void VoiceMixBuildsTheVrchatMixAndTearsItDownAtQuit()
        {
            // Holds the tool scripts, their call log and pactl's state files; the finally block
            // deletes it.
            var dir = Directory.CreateTempSubdirectory("vtl-voicemix-").FullName;
            try
            {
                // pactl keeps its loaded modules and VRChat's source in files; pw-cli lists the ports of
                // the mic (node 50), the two sinks (80, 81) and our playback stream (70).
                string log = Path.Combine(dir, "log");
                // Every tool first appends its name and arguments to the log, then runs its own
                // body with D set to the folder.
                void Tool(string name, string body) => FakeTool(dir, name, "D=" + dir + "\necho \"" + name + " $*\" >> $D/log\n" + body);
                // load-module numbers each module 53 plus the number already loaded, so the first
                // is 53 and the second 54; unload-module removes that number's line. src holds the
                // source of VRChat's output 42: 1 (the mic) at first, 7 after it is moved to the
                // mix monitor. The mix and music sink entries are listed only while their modules
                // are loaded. The sink-input carries this process's id, so the app can find its
                // own playback stream, object 70.
                Tool("pactl", @"touch $D/modules; [ -f $D/src ] || echo 1 > $D/src
has() { grep -q ""sink_name=$1 "" $D/modules; }
case ""$*"" in
  'load-module module-null-sink '*) n=$((53 + $(wc -l < $D/modules))); shift 2; printf '%s\tmodule-null-sink\t%s \n' $n ""$*"" >> $D/modules; echo $n ;;
  'unload-module '*) grep -v ""^$2	"" $D/modules > $D/m; mv $D/m $D/modules ;;
  'list short modules') cat $D/modules ;;
  'get-default-source') echo alsa_input.mic ;;
  'move-source-output 42 vtl_vrchat_mix.monitor') echo 7 > $D/src ;;
  'move-source-output 42 '*) echo 1 > $D/src ;;
  '-f json list source-outputs') echo ""[{\""index\"":42,\""source\"":$(cat $D/src),\""properties\"":{\""application.name\"":\""VRChat.exe\"",\""object.id\"":\""90\""}}]"" ;;
  '-f json list sink-inputs') echo '[{""index"":5,""properties"":{""application.name"":""VoidTuber"",""application.process.id"":""" + Environment.ProcessId + @""",""object.id"":""70""}}]' ;;
  '-f json list sources') printf '[{""index"":1,""name"":""alsa_input.mic"",""properties"":{""object.id"":""50""}}'
     has vtl_vrchat_mix && printf ',{""index"":7,""name"":""vtl_vrchat_mix.monitor"",""properties"":{""object.id"":""80""}}'; echo ']' ;;
  '-f json list sinks') printf '['; has vtl_vrchat_mix && printf '{""index"":3,""name"":""vtl_vrchat_mix"",""properties"":{""object.id"":""80""}},'
     has vtl_music && printf '{""index"":4,""name"":""vtl_music"",""properties"":{""object.id"":""81""}}'; echo ']' ;;
esac
");
                // Prints a port block for each id: node, direction and channel, matching the
                // numbers in the comment above.
                Tool("pw-cli", @"port() { printf '\tid %s, type PipeWire:Interface:Port/3\n\t\tnode.id = ""%s""\n\t\tport.direction = ""%s""\n\t\taudio.channel = ""%s""\n' $1 $2 $3 $4; }
port 100 50 out MONO; port 101 80 in FL; port 102 80 in FR; port 103 81 in FL; port 104 81 in FR
port 105 81 out FL; port 106 81 out FR; port 107 70 out FL; port 108 70 out FR
");
                // pw-link only logs its calls.
                Tool("pw-link", "");
                using var env = new Env(("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH")));
                // Not in a using block, because it is disposed explicitly so the teardown calls
                // are logged before the checks below.
                var t = new TestApp("{\"vrcVoiceMix\":true,\"vrcMusicVolume\":0.5}");
                string[] Calls() => File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                // vrcMusicVolume 0.5 is expected to appear as the 79% set-sink-volume call.
                string[] built =
                {
                    "pactl load-module module-null-sink sink_name=vtl_vrchat_mix sink_properties=device.description='VoidTuber to VRChat (voice + music)'",
                    "pactl load-module module-null-sink sink_name=vtl_music sink_properties=device.description='VoidTuber music send' monitor.channel-volumes=true",
                    "pactl move-source-output 42 vtl_vrchat_mix.monitor",
                    "pw-link 100 101", "pw-link 100 102",      // mic into the mix
                    "pw-link 107 103", "pw-link 108 104",      // our playback into the music send
                    "pw-link 105 101", "pw-link 106 102",      // the send into the mix
                    "pactl set-sink-volume vtl_music 79%",
                };
                // Waits with 15 as Until's second argument. Dispose sits in finally so the
                // teardown runs even when the build checks fail.
                try { Assert.True(TestApp.Until(() => built.All(Calls().Contains), 15), string.Join("\n", Calls())); }
                finally { t.Dispose(); }
                var calls = Calls();
                // Teardown must move output 42 back to the default source and unload both modules,
                // leaving pactl's module file empty.
                Assert.Contains("pactl move-source-output 42 alsa_input.mic", calls);
                Assert.Contains("pactl unload-module 53", calls);
                Assert.Contains("pactl unload-module 54", calls);
                Assert.Equal("", File.ReadAllText(Path.Combine(dir, "modules")));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
