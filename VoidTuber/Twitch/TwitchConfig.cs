using System;
using System.IO;
using UnityEngine;
using VTuber.App;

namespace VTuber.Twitch
{
    /// <summary>
    /// The Twitch login: your own app's ID and secret (optional) and the tokens from the device-code
    /// login. Kept in twitch.json beside settings.json.
    /// </summary>
    [Serializable]
    public class TwitchConfig
    {
        public string clientId = "", clientSecret = "";
        public string accessToken = "", refreshToken = "";
        public string login = "", userId = "";

        static string FilePath => Path.Combine(Settings.Dir, "twitch.json");

        public static TwitchConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonUtility.FromJson<TwitchConfig>(File.ReadAllText(FilePath)) ?? new TwitchConfig();
            }
            catch (Exception e) { Debug.LogWarning("[Twitch] " + e.Message); }
            return new TwitchConfig();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.WriteAllText(FilePath, JsonUtility.ToJson(this, true));
            }
            catch (Exception e) { Debug.LogWarning("[Twitch] " + e.Message); }
        }
    }
}
