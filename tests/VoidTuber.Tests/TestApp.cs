using System;
using System.IO;
using UnityEngine;
using VTuber.App;

namespace VoidTuber.Tests
{
    /// Runs the program in-process the way the Player does, in folders of its own:
    /// VTL_CONFIG_DIR, XDG_DATA_HOME, XDG_CACHE_HOME and XDG_RUNTIME_DIR under one temp root.
    public sealed class TestApp : IDisposable
    {
        public readonly string Root, Config, Data, Cache, Runtime;
        public AppController App => AppController.Instance;
        /// The program's data folder ($XDG_DATA_HOME/vtube-linux).
        public string DataDir => Path.Combine(Data, "vtube-linux");

        /// Free ports given to the program's listeners unless settingsJson names them itself.
        public readonly int VrchatOscPort = FreePort(), VmcPort = FreePort(), WebApiPort = FreePort(), VrcReceivePort = FreePort();

        /// settingsJson (optional) becomes settings.json before the program boots, with free ports
        /// for the listeners it does not name.
        public TestApp(string settingsJson = null, bool boot = true)
        {
            PlayerLoop.Reset();
            Root = Directory.CreateTempSubdirectory("vtl-test-").FullName;
            Config = Dir("config"); Data = Dir("data"); Cache = Dir("cache"); Runtime = Dir("runtime");
            Environment.SetEnvironmentVariable("VTL_CONFIG_DIR", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Cache);
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Runtime);
            settingsJson = (settingsJson ?? "{}").Trim();
            foreach (var (key, port) in new[] { ("vrchatOscPort", VrchatOscPort), ("vmcPort", VmcPort), ("webApiPort", WebApiPort), ("vrcReceivePort", VrcReceivePort) })
                if (!settingsJson.Contains("\"" + key + "\""))
                    settingsJson = "{\"" + key + "\":" + port + (settingsJson == "{}" ? "}" : "," + settingsJson.Substring(1));
            File.WriteAllText(Path.Combine(Config, "settings.json"), settingsJson);
            if (boot) Boot();
        }

        string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

        /// What the Player does at start: the [RuntimeInitializeOnLoadMethod]s, then the first frame.
        public void Boot()
        {
            PlayerLoop.Initialize(typeof(AppController).Assembly);
            PlayerLoop.Step(1f / 60f);
        }

        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) PlayerLoop.Step(dt); }

        /// Runs real-time frames until the condition holds; false on timeout.
        public static bool Until(Func<bool> condition, double seconds = 10) => PlayerLoop.StepUntil(condition, seconds);

        /// A folder under the data folder (avatars, props, sounds, dances), created.
        public string DataFolder(string name) => Directory.CreateDirectory(Path.Combine(DataDir, name)).FullName;

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        public void Dispose()
        {
            PlayerLoop.Quit();
            PlayerLoop.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
