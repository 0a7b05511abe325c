/*
 * Boots the program through TestApp and drives it from outside. Tracking arrives as OSC packets
 * over UDP, the webcam tracker runs from a replay file with a pw-dump script placed first on PATH,
 * automation graphs are saved before boot, and the Web API is called over HTTP. Input handling,
 * HTTP answers and graph runs finish on the player loop, so most checks poll with TestApp.Until
 * instead of asserting at once. The last test calls Json directly and needs no app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using VTuber.Graph;
using VTuber.Tracking;
using VTuber.Util;
using Xunit;
using static VoidTuber.Tests.TestTools;

namespace VoidTuber.Tests
{
    /// Jobs 20-23: tracking input over OSC/VMC, the webcam tracker, automations, the Web API;
    /// and the program's own Json reader/writer.
    public class InputAndAutomationTests
    {
        // ----- helpers: the repo root, a tiny HTTP server -----

        /// Up from the test's base directory to VoidTuber.sln (or from this file, when built elsewhere).
        static string RepoRoot([CallerFilePath] string source = "")
        {
            // Tries the build output folder first, then the folder of this source file. Each is
            // walked up to the filesystem root, and the first ancestor holding VoidTuber.sln is
            // returned.
            foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "VoidTuber.sln"))) return d.FullName;
            // Reached only when neither walk finds the solution file.
            throw new DirectoryNotFoundException("VoidTuber.sln");
        }

        /// <summary>
        /// A pid counts as gone when its process has exited, or when GetProcessById throws
        /// ArgumentException because no process with that id is running.
        /// </summary>
        static bool Gone(int pid)
        {
            try { return Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return true; }
        }

        /// Sends a request while the player loop runs (the Web API waits for the main thread).
        static string Send(HttpClient http, HttpRequestMessage m)
        {
            // The request is started but not awaited. Its Result is read only after Until sees the
            // task complete, so the blocking read cannot hold up the loop that has to answer it.
            var task = http.SendAsync(m);
            Assert.True(TestApp.Until(() => task.IsCompleted));
            // Gives the status code and the trimmed body as one string, for example "200
            // {\"ok\":true}", which is the form every Web API assertion compares against.
            return (int)task.Result.StatusCode + " " + task.Result.Content.ReadAsStringAsync().Result.Trim();
        }

        // ----- job 20 -----

        [Fact]
        public void OscAndVmcReachTheHubAndTheAvatarParameters()
        {
            // Unbooted so that the avatar file is already in the avatars folder when the app
            // starts and loads it.
            using var t = new TestApp(boot: false);
            TestAvatar.Write(Path.Combine(t.DataFolder("avatars"), "Mika.vtav"));
            t.Boot();
            // fx must exist before the packets are sent, because the Outfit parameter is checked
            // on it.
            Assert.True(TestApp.Until(() => t.App.fx != null));
            var hub = t.App.hub;
            // The /VTL/Hand arguments are an int 0, then seven floats, then twenty values i/20
            // running 0, 0.05, up to 0.95. The final assertion expects hand 0 to read spread[4] =
            // 0.95, which equals 19/20, the last of those values.
            var hand = new object[] { 0, 1f, 0f, 0f, 1f, 1f, 0f, 0f }.Concat(Enumerable.Range(0, 20).Select(i => (object)(i / 20f))).ToArray();
            // The v2 names land in the hub under tracking names. EyeLidLeft 0 reads as
            // EyeClosedLeft 1, SmileFrownLeft -0.4 splits into smile 0 and frown 0.4, and EyeX 0.3
            // becomes GazeRight.x. A plain parameter such as Outfit goes to fx.
            SendUdp(t.VrchatOscPort, Osc("/avatar/parameters/v2/JawOpen", 0.6f),
                Osc("/avatar/parameters/FT/v2/EyeLidLeft", 0f),
                Osc("/avatar/parameters/v2/SmileFrownLeft", -0.4f),
                Osc("/avatar/parameters/v2/EyeX", 0.3f),
                Osc("/avatar/parameters/FT/JawOpen", 0.9f),   // unversioned FT/: neither
                Osc("/avatar/parameters/Outfit", 3));
            // All VMC and /VTL messages go in one bundle. Head carries position y 1.5 and rotation
            // y 0.6, the arm message addresses arm index 1, and the hand message carries the array
            // above.
            SendUdp(t.VmcPort, Bundle(
                Osc("/VMC/Ext/Blend/Val", "Joy", 0.5f),
                Osc("/VMC/Ext/Bone/Pos", "Head", 0f, 1.5f, 0f, 0f, 0.6f, 0f, 0.8f),
                Osc("/VMC/Ext/Bone/Pos", "LeftUpperArm", 0f, 0f, 0f, 0.6f, 0f, 0f, 0.8f),
                Osc("/VTL/Torso", 1f, 0.2f, -0.1f),
                Osc("/VTL/Arm", 1, 0.8f, 1f, 0f, 0f, 0f, -1f, 0f),
                Osc("/VTL/Hand", hand)));
            // Waits on one value from each UDP send, so both packets have been handled before any
            // assertion runs.
            Assert.True(TestApp.Until(() => t.App.fx.Has("Outfit") && hub.Hands[0].weight > 0));

            Assert.Equal(3f, t.App.fx.Get("Outfit"));
            Assert.False(t.App.fx.Has("FT/JawOpen"));
            Assert.Equal(0.6f, hub.Expressions["JawOpen"]);
            Assert.Equal(1f, hub.Expressions["EyeClosedLeft"]);
            Assert.Equal((0f, 0.4f), (hub.Expressions["MouthSmileLeft"], hub.Expressions["MouthFrownLeft"]));
            Assert.Equal(0.3f, hub.GazeRight.x);
            Assert.Equal(0.5f, hub.Expressions["Joy"]);
            // Each protocol registers its own source, one with a key starting VRCFT and one
            // starting VMC.
            Assert.True(hub.Sources.Keys.Any(k => k.StartsWith("VRCFT")) && hub.Sources.Keys.Any(k => k.StartsWith("VMC")));
            Assert.Equal((0.6f, 1.5f), (hub.HeadRotation.y, hub.HeadPosition.y));
            Assert.Equal(0.6f, hub.Bones[UnityEngine.HumanBodyBones.LeftUpperArm].x);
            Assert.Equal((0.2f, -0.1f), (hub.TorsoYaw, hub.TorsoRoll));
            Assert.Equal((0.8f, -1f), (hub.Arms[1].weight, hub.Arms[1].fore.y));
            Assert.Equal((0.95f, 1f), (hub.Hands[0].spread[4], hub.Hands[0].fwd.z));
        }

        // ----- job 21 -----

        [Fact]
        public void WebcamTrackerRunsTheStandInAndListsCameras()
        {
            // Holds the tool script and the replay file; the finally block deletes it whatever the
            // outcome.
            string tools = Directory.CreateTempSubdirectory("vtl-tools-").FullName;
            string replay = Path.Combine(tools, "replay.txt");
            // A single line for the tracker to replay; its Joy 0.5 is later expected in
            // hub.Expressions.
            File.WriteAllText(replay, "/VMC/Ext/Blend/Val Joy 0.5\n");
            // The pw-dump script prints three nodes. Node 31 is a Video/Source with no description
            // or v4l2 path, and node 32 is an audio sink. The assertion expects only node 30 back.
            FakeTool(tools, "pw-dump", "cat <<'EOF'\n[" +
                "{\"id\":30,\"info\":{\"props\":{\"media.class\":\"Video/Source\",\"node.name\":\"v4l2_input.usb-cam\",\"node.description\":\"USB Cam\",\"api.v4l2.path\":\"/dev/video0\"}}}," +
                "{\"id\":31,\"info\":{\"props\":{\"media.class\":\"Video/Source\",\"node.name\":\"screen\"}}}," +
                "{\"id\":32,\"info\":{\"props\":{\"media.class\":\"Audio/Sink\",\"node.name\":\"speakers\"}}}]\nEOF\n");
            try
            {
                // The temporary folder goes first on PATH so the name pw-dump resolves to the
                // script. Env covers the whole try block, including the TestApp boot.
                using var env = new Env(("VTL_TRACKER_REPLAY", replay), ("VTL_TRACKER_LOOP", "0"), ("PATH", tools + ":" + Environment.GetEnvironmentVariable("PATH")));
                var cams = WebcamTracker.ListCameras();
                // Each camera is written as node name plus description, with cameras joined by |.
                Assert.Equal("v4l2_input.usb-cam USB Cam", string.Join("|", cams.Select(c => c.node + " " + c.description)));

                // The tracker folder comes from stubs/tracker under the repository root, and
                // Json.Write quotes and escapes the path so it fits inside the settings text.
                using var t = new TestApp("{\"webcamEnabled\":true,\"trackerDir\":" + Json.Write(Path.Combine(RepoRoot(), "stubs", "tracker")) + "}");
                var cam = t.App.webcam;
                Assert.True(TestApp.Until(() => t.App.hub.Expressions.TryGetValue("Joy", out var v) && v == 0.5f));
                // The replay feeds the hub without camera frames, and the status text reports
                // exactly that.
                Assert.True(TestApp.Until(() => cam.Status == "Running — no camera frames"));
                Assert.False(cam.Calibrated);
                // Calibrated starts false and only becomes true after Recalibrate.
                cam.Recalibrate();
                Assert.True(TestApp.Until(() => cam.Calibrated));

                // Reads N from the last log line containing "started (pid N)". Using the last line
                // means that after Restart it finds the new process, not the first one.
                int Pid() => int.Parse(cam.Log.Last(l => l.Contains("started (pid")).Split("pid ")[1].Split(')')[0]);
                int first = Pid();
                cam.Restart();
                // Restart must leave the tracker running under a different pid, with the old
                // process already ended when Restart returns.
                Assert.True(cam.Running && Pid() != first && Gone(first));
                int second = Pid();
                cam.StopTracker();
                Assert.False(cam.Running);
                Assert.Equal("Off", cam.Status);
                // Running and Status change as soon as StopTracker is called. The process exit
                // itself is awaited with Until, passing 3 as its second argument.
                Assert.True(TestApp.Until(() => Gone(second), 3));
            }
            finally { Directory.Delete(tools, true); }
        }

        // ----- job 22 -----

        [Fact]
        public void GraphsLoadRunTheirTriggersAndKeepVariables()
        {
            // Serves every request with "hello", the u query value and the g query value. It is
            // the target of the graph's data.web node.
            var web = new HttpListener();
            int webPort = TestApp.FreePort();
            web.Prefixes.Add($"http://127.0.0.1:{webPort}/");
            web.Start();
            // Runs in the background while the listener is listening; web.Close in the finally
            // block stops it.
            _ = Task.Run(async () =>
            {
                while (web.IsListening)
                {
                    var c = await web.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes("hello " + c.Request.QueryString["u"] + " " + c.Request.QueryString["g"]);
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            try
            {
                using var t = new TestApp(boot: false);
                // Written before boot, this seeds greeting = hi. The value later appears in the
                // web reply and must still be in the variables file at the end.
                File.WriteAllText(Path.Combine(t.Config, "variables.json"), "{\"items\":[{\"k\":\"greeting\",\"v\":\"hi\"}]}");
                var file = new GraphData { name = "Alerts" };
                // The start trigger adds 1 to boots once per boot, so waiting for boots shows the
                // graph has loaded and run.
                file.Chain(file.AddNode("trigger.start"), file.AddNode("data.set", "name", "boots", "mode", "add", "value", "1"));
                // Adds 1 to ticks every second; only its presence is checked, because the count
                // depends on elapsed time.
                file.Chain(file.AddNode("trigger.timer", "seconds", "1"), file.AddNode("data.set", "name", "ticks", "mode", "add", "value", "1"));
                var ping = file.AddNode("trigger.call", "name", "ping");
                // flow.if compares {amount} with 50. Its chained output leads to the web call, and
                // output 1, linked below, sets "small {amount}".
                var big = file.AddNode("flow.if", "a", "{amount}", "op", ">=", "b", "50");
                // In the interpolated string, the doubled braces leave {user} and {greeting} as
                // graph placeholders. The reply value is built from the web node's {status} and
                // {response}.
                file.Chain(ping, big, file.AddNode("data.web", "url", $"http://127.0.0.1:{webPort}/x?u={{user}}&g={{greeting}}"),
                           file.AddNode("data.set", "name", "reply", "value", "{status} {response}"));
                file.Link(big.id, 1, file.AddNode("data.set", "name", "reply", "value", "small {amount}").id);
                // Saves to GraphData.Dir as Alerts.json before boot, so the runner loads it at
                // start.
                file.Save();
                t.Boot();

                var runner = t.App.graphs;
                Assert.True(TestApp.Until(() => runner.Globals.ContainsKey("boots")));
                var g = Assert.Single(runner.Graphs);
                Assert.Equal(new[] { "Alerts.json" }, Directory.GetFiles(GraphData.Dir).Select(Path.GetFileName));
                // TestTrigger runs from the ping node with test values. The reply "200 hello
                // TestViewer hi" shows the web branch was taken, with user TestViewer and the
                // seeded greeting.
                runner.TestTrigger(g, g.Node(ping.id));
                Assert.True(TestApp.Until(() => runner.Globals.ContainsKey("reply")));
                Assert.Equal("200 hello TestViewer hi", runner.Globals["reply"]);
                // The reply is checked without Until, so Fire ran the chain before returning. The
                // upper-case PING still matches the node named ping, and amount 7 takes output 1,
                // giving "small 7".
                runner.Fire("trigger.call", new Dictionary<string, string> { ["trigger"] = "PING", ["amount"] = "7" });
                Assert.Equal("small 7", runner.Globals["reply"]);

                // Renaming the node and calling MarkDirty leads to the file being rewritten. The
                // wait also covers ticks, so variables.json has been saved with every variable
                // before it is read.
                g.Node(ping.id).Set("name", "pong");
                runner.MarkDirty(g);
                Assert.True(TestApp.Until(() => runner.Globals.ContainsKey("ticks") && File.ReadAllText(g.file).Contains("pong")));
                // variables.json stores items as k/v string pairs. boots = 1 shows the start
                // trigger fired once.
                var saved = ((Dictionary<string, object>)Json.Parse(File.ReadAllText(Path.Combine(t.Config, "variables.json"))))["items"];
                var vars = ((List<object>)saved).ToDictionary(i => Json.Str(i, "k"), i => Json.Str(i, "v"));
                Assert.Equal(("1", "hi", "small 7"), (vars["boots"], vars["greeting"], vars["reply"]));
                Assert.True(int.Parse(vars["ticks"]) >= 1);
            }
            finally { web.Close(); }
        }

        // ----- job 23, with a Twitch notification parsed by TwitchClient.ParseNotification -----

        [Fact]
        public void WebApiAnswersStatusFiresTriggersAndRefusesForeignRequests()
        {
            // A default boot creates Examples.json in the graphs folder, which /status later lists
            // as off.
            using var t = new TestApp();
            var runner = t.App.graphs;
            Assert.True(TestApp.Until(() => runner.Graphs.Count > 0));
            Assert.True(File.Exists(Path.Combine(t.Config, "graphs", "Examples.json")));
            // NewGraph adds a graph at runtime; it appears in /status after Examples.
            var g = runner.NewGraph("Api");
            g.Chain(g.AddNode("trigger.call", "name", "greet"), g.AddNode("data.set", "name", "last", "value", "{who} {mood} {trigger}"));
            g.Chain(g.AddNode("trigger.command", "command", "!hug", "who", "mods"), g.AddNode("data.set", "name", "hug", "value", "{user} {arg1} {badges}"));

            using var http = new HttpClient();
            string url = "http://127.0.0.1:" + t.WebApiPort;
            // The query's who and the body's fields both become variables, and the reply counts
            // one fired trigger. "Ann happy greet" shows that {trigger} holds the trigger name
            // greet, not the body's "other".
            Assert.Equal("200 {\"ok\":true,\"fired\":1}", Send(http, new HttpRequestMessage(HttpMethod.Post, url + "/trigger/greet?who=Ann")
                { Content = new StringContent("{\"mood\":\"happy\",\"trigger\":\"other\"}") }));
            Assert.Equal("Ann happy greet", runner.Globals["last"]);

            // "!Hug Bob now" must match the command !hug despite the capital letter, giving arg1
            // Bob. The chatter carries a moderator badge to satisfy who = mods, and {badges} joins
            // the set ids with commas.
            string chat = "{\"payload\":{\"subscription\":{\"type\":\"channel.chat.message\"},\"event\":{\"broadcaster_user_id\":\"1\"," +
                          "\"chatter_user_id\":\"2\",\"chatter_user_name\":\"Mo\",\"chatter_user_login\":\"mo\",\"message\":{\"text\":\"!Hug Bob now\"}," +
                          "\"badges\":[{\"set_id\":\"moderator\"},{\"set_id\":\"subscriber\"}]}}}";
            // The reply only reports the parsed kind. The graph runs afterwards, hence the Until
            // that follows.
            Assert.Equal("200 {\"ok\":true,\"kind\":\"chat\"}", Send(http, new HttpRequestMessage(HttpMethod.Post, url + "/twitch/test") { Content = new StringContent(chat) }));
            Assert.True(TestApp.Until(() => runner.Globals.ContainsKey("hug")));
            Assert.Equal("Mo Bob moderator,subscriber", runner.Globals["hug"]);

            // Substring(4) removes the "200 " prefix that Send puts before the body.
            var status = Json.Parse(Send(http, new HttpRequestMessage(HttpMethod.Get, url + "/status")).Substring(4));
            Assert.Equal(t.App.webcam.Status, Json.Str(status, "webcam"));
            // Graphs are listed in runner order, with disabled ones marked "(off)".
            Assert.Equal(new object[] { "Examples (off)", "Api" }, (List<object>)Json.Get(status, "graphs"));

            // A foreign Host matches none of the listener's prefixes, so HttpListener turns it away itself
            // (last: after its 404 it can leave a stray empty reply on the kept-alive connection).
            var foreign = new HttpRequestMessage(HttpMethod.Get, url + "/trigger/greet?who=Eve");
            foreign.Headers.Host = "evil.example";
            // The same trigger request from a browser-style caller: correct Host, but a foreign
            // Origin header. The app itself answers it with 403.
            var browser = new HttpRequestMessage(HttpMethod.Get, url + "/trigger/greet?who=Eve");
            browser.Headers.Add("Origin", "http://evil.example");
            Assert.Equal("403 {\"error\":\"forbidden\"}", Send(http, browser));
            Assert.StartsWith("404 ", Send(http, foreign));
            // last is still "Ann happy greet", so neither refused request fired greet.
            Assert.Equal("Ann happy greet", runner.Globals["last"]);
        }

        // ----- issue 6: the program's Json -----

        [Fact]
        public void JsonReadsPathsAndNumbersWritesNestedValuesAndRejectsBadInput()
        {
            // The props object holds a key that itself contains a dot, media.class.
            var pw = Json.Parse("{\"info\":{\"props\":{\"media.class\":\"Video/Source\",\"n\":{\"rate\":29.97}}}}");
            Assert.Equal("Video/Source", Json.Str(Json.Get(pw, "info.props"), "media.class"));
            // A dotted path still reaches the key "media.class" even though that key contains a
            // dot.
            Assert.Equal("Video/Source", Json.Str(pw, "info.props.media.class"));
            // Str returns a number as its text, 29.97.
            Assert.Equal("29.97", Json.Str(pw, "info.props.n.rate"));
            Assert.Equal(29.97, Json.Num(pw, "info.props.n.rate", 0));
            // A null source returns the given default.
            Assert.Equal("none", Json.Str(null, "a", "none"));
            var v = new Dictionary<string, object> { ["a"] = new List<object> { 1, "x\"y", true, null }, ["b"] = new Dictionary<string, object> { ["c"] = 2.5, ["d"] = 3.0 } };
            // Whole numbers are written without a fraction (3.0 becomes 3), the inner quote is
            // escaped, and null is written as null.
            Assert.Equal("{\"a\":[1,\"x\\\"y\",true,null],\"b\":{\"c\":2.5,\"d\":3}}", Json.Write(v));
            // Covers a missing value, an unclosed array, a cut-off literal, empty input and text
            // after a complete value; each must throw FormatException.
            foreach (var bad in new[] { "{\"a\":}", "[1,", "tru", "", "{\"a\":1} x" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
        }
    }
}
