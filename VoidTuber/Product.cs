/*
 * Works out where the program keeps its per-user config, data and cache files. On Windows these
 * sit under the roaming or local application-data folders; elsewhere they follow the XDG
 * base-directory variables, with home-relative fallbacks. Every property reads the environment
 * again on each access, so nothing is cached between calls. Env treats an empty variable as unset,
 * so a variable set to an empty string falls back to the default. Only CacheFile creates a folder;
 * the other members just build paths.
 */
using System;
using System.IO;

namespace VTuber
{
    /// <summary>Product identity and per-user folder locations.</summary>
    public static class Product
    {
        public const string Name = "VoidTuber";
        public const string Version = "0.2.0-alpha.10";
        public const string Id = "vtube-linux";
        public const string Menu = "Tools/VoidTuber/";
        public const string AvatarAssetsFolder = "Assets/VTuberLinux";

        public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Only the Win32NT platform counts as Windows; every other platform takes the XDG branches
        /// below.
        /// </summary>
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>VTL_CONFIG_DIR if set, else the platform's per-user config folder.</summary>
        public static string ConfigDir
        {
            get
            {
                // The override is returned as given, with no Id appended, and it applies to the
                // config folder only.
                var overridden = Env("VTL_CONFIG_DIR");
                if (overridden != null)
                    return overridden;

                // Example: on Linux with XDG_CONFIG_HOME unset, this yields the .config folder
                // under Home joined with vtube-linux.
                return IsWindows
                    ? Path.Combine(Roaming, Id)
                    : Path.Combine(Env("XDG_CONFIG_HOME") ?? Path.Combine(Home, ".config"), Id);
            }
        }

        public static string DataDir =>
            IsWindows
                ? Path.Combine(Local, Id)
                : Path.Combine(Env("XDG_DATA_HOME") ?? Path.Combine(Home, ".local/share"), Id);

        /// <summary>
        /// On Windows the cache is a cache subfolder inside the data folder, while elsewhere it is
        /// its own tree with no extra subfolder.
        /// </summary>
        public static string CacheDir =>
            IsWindows
                ? Path.Combine(Local, Id, "cache")
                : Path.Combine(Env("XDG_CACHE_HOME") ?? Path.Combine(Home, ".cache"), Id);

        public static string AvatarDir => Path.Combine(DataDir, "avatars");

        public static string PropDir => Path.Combine(DataDir, "props");

        /// <summary>Path of a file in the cache folder, creating the folder if needed.</summary>
        public static string CacheFile(string name)
        {
            Directory.CreateDirectory(CacheDir);
            return Path.Combine(CacheDir, name);
        }

        /// <summary>An environment variable, or null when unset or empty.</summary>
        private static string Env(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
