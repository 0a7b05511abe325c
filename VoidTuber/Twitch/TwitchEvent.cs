using System.Collections.Generic;

namespace VTuber.Twitch
{
    /// <summary>
    /// One Twitch happening (redeem, bits, follow, sub, raid, chat, command) as TwitchClient hands
    /// it to the graphs: its kind, its text variables and the chatter's badges.
    /// </summary>
    public class TwitchEvent
    {
        public string kind;
        public Dictionary<string, string> vars = new Dictionary<string, string>();
        public List<string> badges = new List<string>();

        /// <summary>A variable by name; a missing one reads "".</summary>
        public string this[string key]
        {
            get => vars.TryGetValue(key, out var v) ? v : "";
            set => vars[key] = value;
        }
    }
}
