namespace VTuber.Native
{
    /// <summary>
    /// Platform gate: Windows publishes video through Spout, every other
    /// platform through PipeWire.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// Evaluated once at type load; the editor counts as Windows when running on Windows.
        /// </summary>
        public static readonly bool IsWindows =
            UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer ||
            UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor;

        /// <summary>
        /// Every non-Windows platform, including macOS, is treated as Linux here.
        /// </summary>
        public static bool IsLinux => !IsWindows;

        /// <summary>PipeWire is used wherever the platform isn't Windows.</summary>
        public static bool HasPipeWire => IsLinux;

        /// <summary>Name of the video output on this platform, for UI copy.</summary>
        public static string VideoOutputName => IsWindows ? "Spout2" : "PipeWire";

        /// <summary>Tooltip/status text for Linux tools on Windows.</summary>
        public const string LinuxOnly = "Not available on Windows yet.";
    }
}
