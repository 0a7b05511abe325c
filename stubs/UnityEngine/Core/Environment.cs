// Stand-in of the Unity engine (not Unity's code): Time, Application, Screen, SystemInfo and Debug (to stderr).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static double s_Time, s_Unscaled, s_FixedTime;
        internal static float s_Delta, s_UnscaledDelta, s_Smooth = 1f / 60f;
        internal static bool s_InFixed;
        internal static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();

        public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float smoothDeltaTime => s_Smooth;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.1f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

    public static partial class Application
    {
        /// <summary>
        /// This is always LinuxPlayer, whereas Unity reports the platform the program is actually
        /// running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isBatchMode { get; internal set; }
        public static string companyName => "galvadex";
        public static string productName => "VoidTuber";
        public static string version => "0.2.0-alpha.10";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "VoidTuber_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>$XDG_CONFIG_HOME (or ~/.config)/unity3d/galvadex/VoidTuber, as the Linux player uses.</summary>
        public static string persistentDataPath
        {
            get
            {
                var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(cfg)) cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                return Path.Combine(cfg, "unity3d", companyName, productName);
            }
        }
        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");
        /// <summary>Asks the player loop to quit after the current frame.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { PlayerLoop.QuitRequested = true; PlayerLoop.ExitCode = exitCode; }
        /// <summary>
        /// The address is only logged; Unity opens it with the system's default handler, such as a
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[Application.OpenURL] " + url);

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug message (raised on whichever thread logs; the stand-in has no queue).</summary>
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string msg, string stack, LogType type)
        {
            // Unity raises this event on the main thread only and passes other threads' messages
            // to logMessageReceivedThreaded; here it runs on whichever thread logged.
            try { logMessageReceived?.Invoke(msg, stack, type); }
            catch (Exception e) { Console.Error.WriteLine("log callback failed: " + e); }
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        static void Write(LogType type, string msg, string stack = "")
        {
            Console.Error.WriteLine(type switch { LogType.Log => msg, LogType.Warning => "Warning: " + msg, LogType.Exception => msg, _ => "Error: " + msg });
            Application.RaiseLog(msg, stack, type);
        }
        static string S(object m) => m?.ToString() ?? "Null";
        public static void Log(object message) => Write(LogType.Log, S(message));
        public static void LogWarning(object message) => Write(LogType.Warning, S(message));
        public static void LogError(object message) => Write(LogType.Error, S(message));
        public static void LogException(Exception exception)
        {
            // The frames of the engine's reflective call into the script are left out, as Unity's log does.
            var text = string.Join("\n", (exception?.ToString() ?? "Null").Split('\n').Where(l => !l.Contains(" System.Reflection.") && !l.Contains(" InvokeStub_")));
            Write(LogType.Exception, text, exception?.StackTrace ?? "");
        }
    }

    public partial struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }
    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value:0.##}Hz";
    }

    /// <summary>A fixed 1920x1080 screen at 60 Hz.</summary>
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// These are fixed answers: no compute shaders and the Null device, which Unity reports
        /// only when it runs without graphics, instead of the real hardware's values.
        /// </summary>
        public static bool supportsComputeShaders => false;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The program imports this namespace but calls nothing in it; there is one implicit scene.</summary>
    public static partial class SceneManager { }
}

namespace UnityEngine
{
    public static partial class StackTraceUtility
    {
        /// <summary>The caller's stack, one frame a line, the innermost first.</summary>
        public static string ExtractStackTrace() => new System.Diagnostics.StackTrace(1, true).ToString();
    }
}
