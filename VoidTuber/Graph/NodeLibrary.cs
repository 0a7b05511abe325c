/*
 * Builds, once, a static registry of the node types the graph editor offers, and the code that
 * runs each of them. Every NodeDef carries editor fields made by the small PropDef helpers and a
 * summary for display. Trigger nodes add a match predicate over the event's variables; action
 * nodes add an exec delegate that takes a Run. An exec either routes at once with r.Out and
 * returns null, or returns an enumerator that waits (WaitForSeconds, a web request, a playing
 * dance) before routing with OutLater or Out. Option lists are functions that read
 * AppController.Instance when called, so pickers show the app's state at that moment. Per-node
 * state lives in runner.State, shared variables in runner.Globals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using VTuber.App;
using VTuber.Avatar;
using VTuber.Mmd;
using VTuber.Runtime;
using VTuber.Tracking;

namespace VTuber.Graph
{
    // Every block the graph editor offers. Adding a node = adding an entry here.
    public static class NodeLibrary
    {
        /// <summary>
        /// Category names. Every category given to a node below is one of these, and CategoryColors
        /// has an entry for each of them.
        /// </summary>
        public static readonly string[] Categories = { "Twitch", "Triggers", "Logic", "Avatar", "Media", "OBS", "Data", "Props" };
        /// <summary>
        /// Keyed by the same case-sensitive category strings; the three-argument Color constructor
        /// leaves alpha at 1.
        /// </summary>
        public static readonly Dictionary<string, Color> CategoryColors = new Dictionary<string, Color>
        {
            { "Twitch", new Color(0.57f, 0.42f, 0.86f) }, { "Triggers", new Color(0.85f, 0.62f, 0.32f) },
            { "Logic", new Color(0.55f, 0.58f, 0.62f) }, { "Avatar", new Color(0.45f, 0.78f, 0.62f) },
            { "Media", new Color(0.40f, 0.65f, 0.88f) }, { "OBS", new Color(0.80f, 0.45f, 0.50f) },
            { "Data", new Color(0.72f, 0.72f, 0.45f) }, { "Props", new Color(0.88f, 0.55f, 0.75f) },
        };
        /// <summary>
        /// Holds the definitions in the order Add was called. A second definition with an existing
        /// type would be kept here as well, while byType would keep only the later one.
        /// </summary>
        public static readonly List<NodeDef> All = new List<NodeDef>();
        /// <summary>
        /// Type string to definition, used by Get.
        /// </summary>
        static readonly Dictionary<string, NodeDef> byType = new Dictionary<string, NodeDef>();
        /// <summary>
        /// The "who" choices, from least to most restrictive. Allowed has a case for each of them
        /// except "anyone", which reaches its final return true.
        /// </summary>
        static readonly string[] Who = { "anyone", "subscribers", "vips", "mods", "broadcaster" };
        /// <summary>
        /// A null type returns null rather than reaching TryGetValue, which throws on a null key.
        /// An unknown type also gives null.
        /// </summary>
        public static NodeDef Get(string type) { return type != null && byType.TryGetValue(type, out var d) ? d : null; }

        // ---- helpers ----
        static AppController App { get { return AppController.Instance; } }
        /// <summary>
        /// Plain text field. kind is not set here, so it keeps PropKind's default value.
        /// </summary>
        static PropDef Text(string key, string label, string def = "", string hint = null) { return new PropDef { key = key, label = label, def = def, hint = hint }; }
        /// <summary>
        /// Same as Text, but marked Multiline for longer text such as messages and request bodies.
        /// </summary>
        static PropDef Multi(string key, string label, string def = "", string hint = null) { return new PropDef { key = key, label = label, def = def, hint = hint, kind = PropKind.Multiline }; }
        /// <summary>
        /// Names of the props in the library, offered by the throw and drop nodes.
        /// </summary>
        static IEnumerable<string> PropNames()
        {
            // Uses Unity's object truth test, so a missing controller, a missing props component
            // or a destroyed one all give an empty list.
            return App && App.props ? App.props.Library.Select(l => l.name) : new string[0];
        }
        /// <summary>
        /// Restores the avatar scale to "to" after "after" seconds, non-persistently, unless a
        /// different avatar has been loaded meanwhile.
        /// </summary>
        static IEnumerator SizeBack(AppController app, float to, float after)
        {
            var avatar = app.loader.Current;
            yield return new WaitForSeconds(after);
            // The avatar is captured before the wait so a size change that was later replaced by
            // loading another avatar is not reverted onto the new one.
            if (app.loader.Current == avatar) app.SetAvatarScale(to, false);
        }
        /// <summary>
        /// Names of the headpat hand items, offered by the headpat node.
        /// </summary>
        static IEnumerable<string> PatNames()
        {
            return App && App.props ? App.props.PatItems.Select(l => l.name) : new string[0];
        }
        /// <summary>
        /// Names of the props placed in the scene.
        /// </summary>
        static IEnumerable<string> PlacedNames()
        {
            // Several placed props can share one name, so the names are de-duplicated for the
            // picker.
            return App && App.props ? App.props.Props.Select(p => p.name).Distinct() : new string[0];
        }
        /// <summary>
        /// The default is kept as text; numbers are parsed when read, through Fl or r.F.
        /// </summary>
        static PropDef Num(string key, string label, string def, string hint = null) { return new PropDef { key = key, label = label, def = def, hint = hint, kind = PropKind.Number }; }
        /// <summary>
        /// Stores the flag as the text "true" or "false", like every other property value.
        /// </summary>
        static PropDef Toggle(string key, string label, bool def) { return new PropDef { key = key, label = label, def = def ? "true" : "false", kind = PropKind.Toggle }; }
        /// <summary>
        /// opts is a function, not a list, so the options are worked out each time it is invoked
        /// rather than once at registration.
        /// </summary>
        static PropDef Choice(string key, string label, string def, Func<IEnumerable<string>> opts, bool strict = false, string hint = null)
        { return new PropDef { key = key, label = label, def = def, options = opts, strict = strict, kind = PropKind.Choice, hint = hint }; }
        /// <summary>
        /// Captures the given array and returns that same array on every call.
        /// </summary>
        static Func<IEnumerable<string>> Fixed(params string[] o) { return () => o; }
        /// <summary>
        /// Registers in both collections; the last definition added for a type is the one Get
        /// returns.
        /// </summary>
        static void Add(NodeDef d) { All.Add(d); byType[d.type] = d; }
        /// <summary>
        /// Empty, blank or "*" matches anything; otherwise a comma list compared trimmed and
        /// case-insensitively, e.g. "Hydrate, Stretch" matches "stretch".
        /// </summary>
        static bool Is(string pattern, string value)
        {
            if (string.IsNullOrWhiteSpace(pattern) || pattern.Trim() == "*") return true;
            // Empty entries from stray commas, as in "a,,b", match an empty or blank value. A null
            // value never equals a trimmed entry, so it can only match through the wildcard check
            // above.
            return pattern.Split(',').Any(p => string.Equals(p.Trim(), value?.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Invariant culture keeps "1.5" parsing the same on machines whose locale uses a comma
        /// decimal separator; unparsable text gives def.
        /// </summary>
        static float Fl(string s, float def = 0f) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def; }
        /// <summary>
        /// Reward titles for the redeem trigger's picker.
        /// </summary>
        static IEnumerable<string> RewardOptions()
        {
            // The null-conditional plus Unity's truth test covers both a missing controller and a
            // missing or destroyed component.
            if (!App?.twitch) return Enumerable.Empty<string>();
            return App.twitch.RewardTitles;
        }
        /// <summary>
        /// Scene names for the scene trigger and the scene nodes.
        /// </summary>
        static IEnumerable<string> SceneOptions()
        {
            if (!App?.obs) return Enumerable.Empty<string>();
            return App.obs.Scenes;
        }
        /// <summary>
        /// "random" always comes first; the dance trigger nodes use Skip(1) to drop it, because a
        /// dance event carries a real title.
        /// </summary>
        static IEnumerable<string> DanceOptions() { return new[] { "random" }.Concat(App?.mmd ? App.mmd.Dances.Select(d => d.title) : Enumerable.Empty<string>()); }
        static IEnumerable<string> ClipOptions()
        {
            if (App?.face == null) return Enumerable.Empty<string>();
            // Clips ending "@start" are left out of the picker; names with the listed prefixes are
            // listed first, then the other clips, then blendshape names sorted.
            var clips = App.face.Clips.Select(c => c.name).Where(n => !n.EndsWith("@start")).ToList();
            // This sequence is evaluated lazily against clips and keeps the clips' order.
            var vrcfury = clips.Where(c => c.StartsWith("Face_") || c.StartsWith("Eye") || c.StartsWith("Mouth") || c.StartsWith("Tongue"));
            // Except is a set operation, so a name that occurs twice among the remaining clips is
            // listed once. A name that is both a clip and a blendshape appears in both parts.
            return vrcfury.Concat(clips.Except(vrcfury)).Concat(App.face.ShapeNames.OrderBy(s => s));
        }
        /// <summary>
        /// Paths of the expression-menu controls that the avatar toggle node can drive.
        /// </summary>
        static IEnumerable<string> ToggleOptions()
        {
            if (!App?.fx) return Enumerable.Empty<string>();
            // Only toggle, button and radial puppet controls are offered. The path string is what
            // the node stores as its "item".
            return App.fx.AllControls()
                .Where(x => x.c.type == VTAnimatorData.ControlType.Toggle || x.c.type == VTAnimatorData.ControlType.Button ||
                            x.c.type == VTAnimatorData.ControlType.RadialPuppet)
                .Select(x => x.path);
        }
        /// <summary>
        /// Parameter names for the avatar parameter node.
        /// </summary>
        static IEnumerable<string> ParamOptions()
        {
            // Only parameters flagged as expression parameters are offered.
            if (!App?.fx || !App.fx.data) return Enumerable.Empty<string>();
            return App.fx.data.parameters.Where(p => p.expression).Select(p => p.name);
        }
        /// <summary>
        /// Avatar file names for the switch node.
        /// </summary>
        static IEnumerable<string> AvatarOptions()
        {
            // The directory is stripped; the switch node later matches the stored name against
            // Path.GetFileName of the same file list.
            return AvatarLoader.ListAvatarFiles().Select(Path.GetFileName);
        }
        /// <summary>
        /// Roles nest: broadcaster implies moderator implies vip implies subscriber, so "mods" lets
        /// the broadcaster through too. An unknown "who" value allows everyone.
        /// </summary>
        static bool Allowed(string who, string badges)
        {
            // badges must not be null; an empty string yields one empty entry and so only passes
            // "anyone".
            var b = new HashSet<string>(badges.Split(','), StringComparer.OrdinalIgnoreCase);
            // Example: badges "moderator" make mod and vip true, so the user passes "mods", "vips"
            // and "subscribers", but not "broadcaster".
            bool broadcaster = b.Contains("broadcaster"), mod = broadcaster || b.Contains("moderator"), vip = mod || b.Contains("vip");
            // A null value counts as "anyone". Trimming and lowercasing let " Mods " behave like
            // "mods".
            switch ((who ?? "anyone").Trim().ToLowerInvariant())
            {
                case "broadcaster": return broadcaster;
                case "mods": return mod;
                case "vips": return vip;
                // A founder badge also counts as a subscriber.
                case "subscribers": return vip || b.Contains("subscriber") || b.Contains("founder");
            }
            // Reached by "anyone" and by any text not listed above.
            return true;
        }

        /// <summary>
        /// The static constructor runs once, before any member of the class is first used, so All
        /// and byType are filled before Get can be called. Trigger nodes set trigger = true, and
        /// most give a match predicate over the event variables in c. Those without one (follow,
        /// hotkey, timer, start, avatar loaded) declare no filter here.
        /// </summary>
        static NodeLibrary()
        {
            // ===== Triggers =====
            Add(new NodeDef
            {
                type = "trigger.redeem", title = "Channel point redeem", category = "Twitch", trigger = true,
                help = "Fires when someone redeems a channel point reward. Variables: {user} {reward} {input} {cost}.",
                props = new[] { Choice("reward", "Reward", "", RewardOptions, false,
                    "Reward title. Empty = any reward. Several: Hydrate, Stretch") },
                match = (n, c) => Is(n.Get("reward", ""), c["reward"]),
                summary = n => n.Get("reward", "") is { Length: > 0 } r ? r : "any reward",
            });
            // Example: a command of "Dance, !boogie" becomes {"!dance", "!boogie"}. c["command"]
            // is compared to this set exactly, so it has to arrive lowercased and with its "!" to
            // match. The "who" rule is checked after that.
            Add(new NodeDef
            {
                type = "trigger.command", title = "Chat command", category = "Twitch", trigger = true,
                help = "Fires on a chat message starting with the command. Variables: {user} {args} {arg1}…{arg9} {message}.",
                props = new[] { Text("command", "Command", "!hello", "Several: !dance, !boogie"),
                                Choice("who", "Who can use it", "anyone", Fixed(Who), true, null),
                                Num("cooldown", "Cooldown (s)", "0", null) },
                match = (n, c) => (n.Get("command", "").Split(',').Select(x => x.Trim().ToLowerInvariant())
                                        .Where(x => x.Length > 0)
                                        .Select(x => x.StartsWith("!") ? x : "!" + x)
                                        .Contains(c["command"])) && Allowed(n.Get("who", ""), c["badges"]),
                summary = n => n.Get("command", "") + (n.Get("who", "anyone") != "anyone" ? " · " + n.Get("who", "") : ""),
            });
            // The text is matched as a case-insensitive substring anywhere in the message. Empty
            // text matches every message, and the "who" rule still applies.
            Add(new NodeDef
            {
                type = "trigger.chat", title = "Chat message", category = "Twitch", trigger = true,
                help = "Fires on chat messages containing the text (empty = every message). Variables: {user} {message}.",
                props = new[] { Text("contains", "Contains", "", null), Choice("who", "Who", "anyone", Fixed(Who), true, null) },
                match = (n, c) => { var t = n.Get("contains", ""); return t != null && (t.Length == 0 || c["message"].IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) && Allowed(n.Get("who", ""), c["badges"]); },
                summary = n => n.Get("contains", "") is { Length: > 0 } t ? "contains \"" + t + "\"" : "any message",
            });
            // An unparsable min counts as 1, and a max that is 0 or unparsable means no upper
            // limit. Example: min 100, max 500 lets 250 through, rejects 600, and the summary
            // reads "100–500 bits".
            Add(new NodeDef
            {
                type = "trigger.bits", title = "Bits", category = "Twitch", trigger = true,
                help = "Fires on cheers within the range. Variables: {user} {amount} {message}.",
                props = new[] { Num("min", "At least", "1", null), Num("max", "At most (0 = no limit)", "0", null) },
                match = (n, c) => { var a = Fl(c["amount"]); return a >= Fl(n.Get("min", ""), 1f) && (Fl(n.Get("max", "")) <= 0 || a <= Fl(n.Get("max", ""))); },
                summary = n => Fl(n.Get("max", "")) > 0 ? n.Get("min", "") + "–" + n.Get("max", "") + " bits" : n.Get("min", "") + "+ bits",
            });
            // No properties and no match predicate.
            Add(new NodeDef { type = "trigger.follow", title = "Follow", category = "Twitch", trigger = true, help = "Fires when someone follows. Variables: {user}." });
            // Any kind other than "any" must equal c["sub_kind"] exactly, including case.
            Add(new NodeDef
            {
                type = "trigger.sub", title = "Subscription", category = "Twitch", trigger = true,
                help = "Fires on subs. Variables: {user} {tier} {amount} (gift count or months) {months} {message} {sub_kind}.",
                props = new[] { Choice("kind", "Kind", "any", Fixed("any", "new", "resub", "gift"), true, null) },
                match = (n, c) => n.Get("kind", "any") == "any" || n.Get("kind", "") == c["sub_kind"],
            });
            // An unparsable viewer count reads as 0, which fails any min of 1 or more.
            Add(new NodeDef
            {
                type = "trigger.raid", title = "Raid", category = "Twitch", trigger = true,
                help = "Fires when someone raids you. Variables: {user} {viewers}.",
                props = new[] { Num("min", "At least viewers", "1", null) },
                match = (n, c) => Fl(c["viewers"]) >= Fl(n.Get("min", ""), 1f),
                summary = n => n.Get("min", "") + "+ viewers",
            });
            // Matched through Is, so one node can answer several names in a comma list, or every
            // name with "*". The "Call trigger" node fires these with the name placed in the
            // "trigger" variable.
            Add(new NodeDef
            {
                type = "trigger.call", title = "Called trigger", category = "Triggers", trigger = true,
                help = "Fires when a \"Call trigger\" node or the web API calls this name: curl localhost:39580/trigger/<name>",
                props = new[] { Text("name", "Name", "my-trigger", null) },
                match = (n, c) => Is(n.Get("name", ""), c["trigger"]),
                summary = n => n.Get("name", ""),
            });
            // The Key kind lets the editor record a key. There is no match predicate here.
            Add(new NodeDef
            {
                type = "trigger.hotkey", title = "Key press", category = "Triggers", trigger = true,
                help = "Fires on a key press while the app window is focused (e.g. F5, ctrl+1). For global shortcuts bind a KDE shortcut to: curl localhost:39580/trigger/<name>",
                props = new[] { new PropDef { key = "key", label = "Key", def = "F5", kind = PropKind.Key } },
                summary = n => n.Get("key", ""),
            });
            // Only the interval and its summary are defined here.
            Add(new NodeDef
            {
                type = "trigger.timer", title = "Timer", category = "Triggers", trigger = true, help = "Fires repeatedly while the graph is on.",
                props = new[] { Num("seconds", "Every (s)", "300", null) },
                summary = n => "every " + n.Get("seconds", "") + " s",
            });
            // No properties and no match predicate.
            Add(new NodeDef { type = "trigger.start", title = "App started", category = "Triggers", trigger = true, help = "Fires once when the app starts (or the graph is switched on)." });
            // No properties and no match predicate.
            Add(new NodeDef { type = "trigger.avatar", title = "Avatar loaded", category = "Triggers", trigger = true, help = "Fires after an avatar finishes loading. Variables: {avatar}." });
            // Scene names follow Is: empty or "*" matches any scene, and a comma list matches any
            // of its entries.
            Add(new NodeDef
            {
                type = "trigger.obsScene", title = "OBS scene changed", category = "Triggers", trigger = true,
                help = "Fires when OBS switches to the scene (empty = any). Variables: {scene}.",
                props = new[] { Choice("scene", "Scene", "", SceneOptions, false, null) },
                match = (n, c) => Is(n.Get("scene", ""), c["scene"]),
                summary = n => n.Get("scene", "") is { Length: > 0 } s ? s : "any scene",
            });
            // The picker leaves out "random", because the dance event carries a real title.
            Add(new NodeDef
            {
                type = "trigger.danceStart", title = "Dance started", category = "Triggers", trigger = true,
                help = "Fires when an MMD dance starts. Variables: {dance}.",
                props = new[] { Choice("dance", "Dance", "", () => DanceOptions().Skip(1), false, null) },
                match = (n, c) => Is(n.Get("dance", ""), c["dance"]),
            });
            // Same filter as "Dance started", applied to the end event.
            Add(new NodeDef
            {
                type = "trigger.danceEnd", title = "Dance finished", category = "Triggers", trigger = true,
                help = "Fires when an MMD dance ends or is stopped. Variables: {dance}.",
                props = new[] { Choice("dance", "Dance", "", () => DanceOptions().Skip(1), false, null) },
                match = (n, c) => Is(n.Get("dance", ""), c["dance"]),
            });

            // ===== Logic =====
            Add(new NodeDef
            {
                type = "flow.delay", title = "Wait", category = "Logic", help = "Waits, then continues.",
                props = new[] { Num("seconds", "Seconds", "1", null) },
                exec = Delay, summary = n => n.Get("seconds", "") + " s",
            });
            // The output count is clamped to 2–10 in all three places, so the outputs, the pick
            // and the summary always agree. Example: a count of 15 gives outputs "1"…"10". Unity's
            // integer Random.Range excludes its upper bound, so it picks an index from 0 to 9; an
            // unparsable count means 3.
            Add(new NodeDef
            {
                type = "flow.random", title = "Random", category = "Logic", help = "Continues out of one random output.",
                props = new[] { Num("count", "Outputs", "3", null) },
                dynOutputs = n => Enumerable.Range(1, Mathf.Clamp((int)Fl(n.Get("count", ""), 3), 2, 10)).Select(i => i.ToString()).ToArray(),
                exec = r => { r.Out(UnityEngine.Random.Range(0, Mathf.Clamp((int)r.F("count", 3), 2, 10))); return null; },
                summary = n => "1 of " + Mathf.Clamp((int)Fl(n.Get("count", ""), 3), 2, 10),
            });
            // Output 0 is "true" and output 1 is "false", decided by Compare.
            Add(new NodeDef
            {
                type = "flow.if", title = "Compare", category = "Logic",
                help = "Numbers compare as numbers, text case-insensitively. Example: {amount} >= 100",
                props = new[] { Text("a", "Value", "{amount}", null),
                                Choice("op", "Is", ">=", Fixed("==", "!=", ">", "<", ">=", "<=", "contains", "starts with", "is empty"), true, null),
                                Text("b", "Than / to", "100", null) },
                outputs = new[] { "true", "false" },
                exec = r => { r.Out(Compare(r.P("a"), r.node.Get("op", "=="), r.P("b")) ? 0 : 1); return null; },
                summary = n => n.Get("a", "") + " " + n.Get("op", "") + " " + (n.Get("op", "") == "is empty" ? "" : n.Get("b", "")),
            });
            // Per-node state means each cooldown node keeps its own timer.
            Add(new NodeDef
            {
                type = "flow.cooldown", title = "Cooldown", category = "Logic", help = "Lets one pulse through, then sends others out of \"cooling\" until the time passes.",
                props = new[] { Num("seconds", "Seconds", "30", null) },
                outputs = new[] { "ready", "cooling" },
                exec = r =>
                {
                    // Unscaled time keeps the cooldown in real seconds even if Unity's time scale
                    // is changed.
                    var now = Time.unscaledTime;
                    // State holds the time the cooldown ends; a missing entry means never fired.
                    // Example: seconds 30 fired at 100 sets until 130, and a pulse at 112 reports
                    // remaining 18 and goes out of "cooling".
                    if (!r.runner.State.TryGetValue(r.node, out var until) || now >= (float)until) { r.runner.State[r.node] = now + r.F("seconds", 30f); r.Out(0); }
                    else { r.ctx["remaining"] = Mathf.CeilToInt((float)until - now).ToString(); r.Out(1); }
                    // Returning null means this node has finished routing and does not wait.
                    return null;
                },
                summary = n => n.Get("seconds", "") + " s",
            });
            // The count is stored per node in runner.State and is never reset here, so it keeps
            // growing across triggers. An "Every" below 1 is treated as 1, so every pulse hits.
            // Example: with n = 10, pulses 10 and 20 go out of "hit" and {count} is "10" and "20".
            Add(new NodeDef
            {
                type = "flow.counter", title = "Every Nth time", category = "Logic",
                help = "Counts pulses; every Nth goes out of \"hit\", the rest out of \"miss\". {count} = pulses so far.",
                props = new[] { Num("n", "Every", "10", null) },
                outputs = new[] { "hit", "miss" },
                exec = r => { var c = (r.runner.State.TryGetValue(r.node, out var v) ? (int)v : 0) + 1; r.runner.State[r.node] = c; r.ctx["count"] = c.ToString(); r.Out(c % Mathf.Max(1, (int)r.F("n", 10)) == 0 ? 0 : 1); return null; },
                summary = n => "every " + n.Get("n", ""),
            });
            // The pulse continues out of output 0 as soon as Fire returns.
            Add(new NodeDef
            {
                type = "flow.call", title = "Call trigger", category = "Logic",
                help = "Fires every \"Called trigger\" node with this name, in any graph, passing the current variables.",
                props = new[] { Text("name", "Name", "my-trigger", null) },
                exec = r =>
                {
                    // The variables are copied so the called triggers cannot change this chain's
                    // context, and only "trigger" is overwritten for name matching.
                    var vars = new Dictionary<string, string>(r.ctx.vars) { ["trigger"] = r.P("name") };
                    // Depth is passed on incremented so the runner can track call nesting for
                    // trigger chains that call each other.
                    r.runner.Fire("trigger.call", vars, r.ctx.depth + 1);
                    // Output 0 continues whether or not any called trigger matched.
                    r.Out(0); return null;
                },
                summary = n => n.Get("name", ""),
            });

            // ===== Avatar =====
            Add(new NodeDef
            {
                type = "avatar.expression", title = "Expression", category = "Avatar",
                help = "Holds one of the avatar's expression clips or blendshapes. \"ended\" fires when a timed hold ends.",
                props = new[] { Choice("name", "Expression", "", ClipOptions, false, null),
                                Choice("mode", "Mode", "hold for", Fixed("hold for", "on", "off", "toggle"), true, null),
                                Num("seconds", "Seconds", "5", null), Num("weight", "Strength 0–1", "1", null) },
                outputs = new[] { "next", "ended" },
                exec = Expression,
                summary = n => n.Get("name", "") + " · " + (n.Get("mode", "") == "hold for" ? n.Get("seconds", "") + " s" : n.Get("mode", "")),
            });
            // Delegates to runner.ClearExpressions and continues at once.
            Add(new NodeDef
            {
                type = "avatar.clear", title = "Clear expressions", category = "Avatar", help = "Releases every held expression.",
                exec = r => { r.runner.ClearExpressions(); r.Out(0); return null; },
            });
            // A name with or without its extension is accepted, such as one typed by chat.
            Add(new NodeDef
            {
                type = "avatar.switch", title = "Switch avatar", category = "Avatar", help = "Loads another exported avatar.",
                props = new[] { Choice("avatar", "Avatar", "", AvatarOptions, false, null) },
                exec = r =>
                {
                    // An unset avatar property is treated as an empty name.
                    var want = r.P("avatar") ?? "";
                    // The file list is read again on every run, so newly exported avatars are
                    // found without a restart.
                    var files = AvatarLoader.ListAvatarFiles();
                    // Exact file name is tried before the name without extension, so "Foo" still
                    // finds "Foo.vrm".
                    var path = files.FirstOrDefault(x => Path.GetFileName(x) == want) ?? files.FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) == want);
                    // When no file matches, the node only logs.
                    if (path != null) r.App.loader.Load(path); else r.Log("no avatar " + want);
                    // Continues in both cases.
                    r.Out(0); return null;
                },
            });
            // Any mode other than on, off and toggle, including "recalibrate", recalibrates.
            // Toggle turns the tracker on or off based on its Wanted flag, not on whether it is
            // running.
            Add(new NodeDef
            {
                type = "avatar.webcam", title = "Webcam tracking", category = "Avatar", help = "Turns the built-in webcam tracker on/off or recalibrates it.",
                props = new[] { Choice("mode", "Do", "recalibrate", Fixed("recalibrate", "on", "off", "toggle"), true, null) },
                exec = r => { var t = r.App.webcam; switch (r.node.Get("mode", "")) { case "on": r.App.SetWebcam(true); break; case "off": r.App.SetWebcam(false); break; case "toggle": r.App.SetWebcam(!t.Wanted); break; default: t.Recalibrate(); break; } r.Out(0); return null; },
                summary = n => n.Get("mode", ""),
            });
            // Runs through AvatarToggle below, with "next" and "ended" outputs.
            Add(new NodeDef
            {
                type = "avatar.toggle", title = "Avatar toggle", category = "Avatar",
                help = "Flips an item of the avatar's VRChat Expressions Menu (VRCFury toggles included), e.g. Clothes/Hoodie. " +
                       "Radial sliders take the Amount. \"hold for\" turns it back after the time (\"ended\" fires then).",
                props = new[] { Choice("item", "Menu item", "", ToggleOptions, false, null),
                                Choice("mode", "Do", "toggle", Fixed("on", "off", "toggle", "hold for", "set amount"), true, null),
                                Num("seconds", "Seconds (hold for)", "10", null), Num("amount", "Amount 0–1 (sliders)", "1", null) },
                outputs = new[] { "next", "ended" },
                exec = AvatarToggle,
                summary = n => n.Get("item", "") + " · " + n.Get("mode", ""),
            });
            // The value is parsed as a number before it is set.
            Add(new NodeDef
            {
                type = "avatar.param", title = "Avatar parameter", category = "Avatar",
                help = "Sets a VRChat avatar parameter directly (bool: 0/1, int: 0–255, float: -1–1). {value} = the old value.",
                props = new[] { Choice("name", "Parameter", "", ParamOptions, false, null), Text("value", "Value", "1", null) },
                exec = r =>
                {
                    // The name is trimmed so stray spaces from chat or typing still find the
                    // parameter.
                    var fx = r.App.fx; var name = r.P("name").Trim();
                    // A missing controller or an unknown parameter logs and still continues.
                    if (!fx || !fx.Has(name)) { r.Log("no parameter " + name); r.Out(0); return null; }
                    // The old value is stored before Set, as invariant-culture text. Example: a
                    // parameter at 0.5 set to "1" leaves {value} as "0.5" and the parameter at 1.
                    r.ctx["value"] = fx.Get(name).ToString(CultureInfo.InvariantCulture);
                    // Text that cannot be parsed falls back to 0 through r.F.
                    fx.Set(name, r.F("value", 0f));
                    r.Out(0); return null;
                },
                summary = n => n.Get("name", "") + " = " + n.Get("value", ""),
            });

            // ===== Media =====
            Add(new NodeDef
            {
                type = "media.dance", title = "Play dance", category = "Media", help = "Plays an MMD dance (\"random\" picks one). \"finished\" fires when this dance ends. Use {args} to let chat pick.",
                props = new[] { Choice("dance", "Dance", "random", DanceOptions, false, null) },
                outputs = new[] { "next", "finished" },
                exec = Dance, summary = n => n.Get("dance", ""),
            });
            // The count is cast to int, so "2.9" throws 2. An empty item uses the props picked in
            // the Props window.
            Add(new NodeDef
            {
                type = "props.throw", title = "Throw props", category = "Props",
                help = "Throws props at the avatar's head (set which ones, speed and the hit sound in the Props window).",
                props = new[] { Num("count", "How many", "6", null),
                                Choice("item", "Only this prop (optional)", "", PropNames, false,
                                       "Empty = the ones picked in Props ▸ Throw & drop") },
                exec = r => { r.App.props.Throw((int)r.F("count", 6f), "throw", r.P("item")); r.Out(0); return null; },
                summary = n => n.Get("count", "6") + " × " + (string.IsNullOrEmpty(n.Get("item", "")) ? "props" : n.Get("item", "")),
            });
            // Same call as throwing, in "drop" mode with a default of 12.
            Add(new NodeDef
            {
                type = "props.drop", title = "Drop props", category = "Props", help = "Rains props down onto the avatar.",
                props = new[] { Num("count", "How many", "12", null), Choice("item", "Only this prop (optional)", "", PropNames, false, null) },
                exec = r => { r.App.props.Throw((int)r.F("count", 12f), "drop", r.P("item")); r.Out(0); return null; },
                summary = n => n.Get("count", "12") + " × " + (string.IsNullOrEmpty(n.Get("item", "")) ? "props" : n.Get("item", "")),
            });
            // A failed headpat logs the props controller's LastError, and the chain continues
            // either way. Seconds of 0 is passed through unchanged.
            Add(new NodeDef
            {
                type = "props.headpat", title = "Headpat", category = "Props",
                help = "Pats the avatar's head with the hand GIF from Props ▸ Headpat (the head squishes in time). Collab partners see it too.",
                props = new[] { Num("seconds", "How long (s, 0 = as set)", "0", null),
                                Choice("item", "Hand (optional)", "", PatNames, false,
                                       "Empty = the one picked in Props ▸ Headpat") },
                exec = r => { if (!r.App.props.Headpat(null, r.P("item"), r.F("seconds", 0))) r.Log(r.App.props.LastError); r.Out(0); return null; },
                summary = n => string.IsNullOrEmpty(n.Get("item", "")) ? "headpat" : n.Get("item", ""),
            });
            // Example: size 0.5 for 30 s halves the avatar without saving. If the same avatar is
            // still loaded 30 s later, the scale from before goes back.
            Add(new NodeDef
            {
                type = "avatar.size", title = "Avatar size", category = "Avatar",
                help = "Makes the avatar bigger or smaller (1 = normal). With a time it goes back afterwards; " +
                       "without, it stays (like Avatar ▸ Size). Collab partners see it too.",
                props = new[] { Num("size", "Size (×)", "0.5", null), Num("seconds", "For (s, 0 = stays)", "30", null) },
                exec = r =>
                {
                    // Unparsable input means normal size and no time limit.
                    var size = r.F("size", 1f); var t = r.F("seconds", 0f);
                    // The app is captured for the coroutine started below.
                    var app = r.App;
                    // The scale to return to is read before SetAvatarScale, keyed by the current
                    // avatar file name without extension.
                    var was = app.settings.AvatarScale(Path.GetFileNameWithoutExtension(app.loader.CurrentPath ?? ""));
                    // Without a time the change stays — including across avatar reloads, like the manual control.
                    app.SetAvatarScale(size, t <= 0f);
                    // The coroutine runs on the app object, so the restore is not tied to this
                    // graph run.
                    if (t > 0f) app.StartCoroutine(SizeBack(app, was, t));
                    // Continues at once; it does not wait for the restore.
                    r.Out(0); return null;
                },
                summary = n => { var s = n.Get("size", "0.5"); var t = n.Get("seconds", "30"); return s + "×" + (t != null && t != "0" && t != "" ? " for " + t + " s" : ""); },
            });
            // SetVisible returns how many props it changed. Zero means no placed prop had the
            // name, which is logged.
            Add(new NodeDef
            {
                type = "props.visible", title = "Show / hide prop", category = "Props",
                help = "Shows, hides or toggles a placed prop (Props window) by its name.",
                props = new[] { Choice("name", "Prop", "", PlacedNames, false, null),
                                Choice("mode", "Do", "toggle", Fixed("show", "hide", "toggle"), true, null) },
                exec = r => { if (r.App.props.SetVisible(r.P("name"), r.node.Get("mode", "toggle")) == 0) r.Log("no placed prop named " + r.P("name")); r.Out(0); return null; },
                summary = n => n.Get("mode", "toggle") + " " + n.Get("name", ""),
            });
            // Stops whatever dance is playing and continues.
            Add(new NodeDef { type = "media.stopDance", title = "Stop dance", category = "Media", exec = r => { r.App.mmd.Stop(); r.Out(0); return null; } });
            // The options come from the soundboard, but a file path can be typed as well.
            Add(new NodeDef
            {
                type = "media.sound", title = "Play sound", category = "Media",
                help = "Plays a sound from your soundboard (Sounds window), or any wav / ogg / mp3 file.",
                props = new[] { new PropDef { key = "file", label = "Sound", kind = PropKind.Choice,
                                  hint = "A soundboard name, or a file path like ~/Sounds/boop.ogg",
                                  options = () => App && App.sounds ? App.sounds.Sounds.Select(x => x.name) : new string[0] },
                                Num("volume", "Volume 0–1", "1", null) },
                exec = r => { r.App.overlay.PlaySound(r.P("file"), r.F("volume", 0.8f), r.Log); r.Out(0); return null; },
                summary = n => Path.GetFileName(n.Get("file", "")),
            });
            // Position, size and colour are passed to the overlay together with the text and its
            // duration.
            Add(new NodeDef
            {
                type = "media.text", title = "Show text", category = "Media",
                help = "Shows text in the avatar output (OBS sees it). Use variables: {user} redeemed {reward}!",
                props = new[] { Multi("text", "Text", "{user} says hi!", null), Num("seconds", "Seconds (0 = stay)", "5", null),
                                Choice("position", "Position", "top", Fixed("top", "middle", "bottom"), true, null),
                                Num("size", "Size", "56", null), Text("color", "Colour", "#ffffff", null) },
                exec = r =>
                {
                    // The colour is read from r.P, so it can come from a variable.
                    ColorUtility.TryParseHtmlString(r.P("color"), out var col);
                    // A colour that fails to parse leaves col transparent, which is replaced with
                    // white so the text stays visible; a valid colour with alpha 0 is replaced
                    // too.
                    if (col.a == 0) col = Color.white;
                    // The size is cast to int; the position text is passed as stored.
                    r.App.overlay.ShowText(r.P("text"), r.F("seconds", 5f), r.node.Get("position", ""), (int)r.F("size", 56f), col);
                    // Continues at once, without waiting for the text to go away.
                    r.Out(0); return null;
                },
                summary = n => n.Get("text", ""),
            });

            // ===== Twitch =====
            Add(new NodeDef
            {
                type = "twitch.say", title = "Send chat message", category = "Twitch", help = "Posts in your chat as you.",
                props = new[] { Multi("text", "Message", "Thanks {user}!", null) },
                exec = r => { r.App.twitch.SendChat(r.P("text")); r.Out(0); return null; },
                summary = n => n.Get("text", ""),
            });

            // ===== OBS =====
            Add(new NodeDef
            {
                type = "obs.scene", title = "Switch OBS scene", category = "OBS",
                props = new[] { Choice("scene", "Scene", "", SceneOptions, false, null) },
                exec = r => { r.App.obs.SetScene(r.P("scene")); r.Out(0); return null; },
                summary = n => n.Get("scene", ""),
            });
            // An empty scene means the current scene. The mode text is passed through unchanged.
            Add(new NodeDef
            {
                type = "obs.source", title = "Show / hide OBS source", category = "OBS",
                props = new[] { Choice("scene", "In scene (empty = current)", "", SceneOptions, false, null),
                                Text("source", "Source", "", null),
                                Choice("mode", "Do", "show", Fixed("show", "hide", "toggle"), true, null) },
                exec = r => { r.App.obs.SetSourceVisible(r.P("scene"), r.P("source"), r.node.Get("mode", "")); r.Out(0); return null; },
                summary = n => n.Get("mode", "") + " " + n.Get("source", ""),
            });

            // ===== Data =====
            Add(new NodeDef
            {
                type = "data.set", title = "Set variable", category = "Data",
                help = "Global variables persist across restarts and are readable everywhere as {name}. Run variables only live for this chain.",
                props = new[] { Text("name", "Name", "counter", null), Choice("mode", "Do", "set", Fixed("set", "add", "subtract"), true, null),
                                Text("value", "Value", "1", null), Choice("scope", "Scope", "global", Fixed("global", "this run"), true, null) },
                exec = r =>
                {
                    // The name is trimmed; any scope other than "global", such as "this run",
                    // stays in the chain's context only.
                    var name = r.P("name").Trim(); var value = r.P("value"); bool global = r.node.Get("scope", "global") == "global";
                    // Run scope reads the current chain's variable; missing globals start as
                    // empty, which Fl turns into 0 for add and subtract.
                    string cur = global ? (r.runner.Globals.TryGetValue(name, out var g) ? g : "") : r.ctx[name];
                    // Any mode other than "set" does arithmetic; "add" adds the value and any
                    // other mode subtracts it.
                    var mode = r.node.Get("mode", "set");
                    // Example: a global counter at "4" with add "1" becomes "5"; with subtract "2"
                    // it becomes "2". Text that does not parse counts as 0, and the result is
                    // written in invariant culture.
                    if (mode != "set")
                        value = (Fl(cur) + (mode == "add" ? 1 : -1) * Fl(value))
                                .ToString(CultureInfo.InvariantCulture);
                    // Only global scope goes through runner.SetGlobal, which the node help
                    // describes as persistent.
                    if (global) r.runner.SetGlobal(name, value);
                    // The value is also copied into the run context so later nodes in this chain
                    // see it as {name} even for global scope.
                    r.ctx[name] = value;
                    // Continues out of the only output.
                    r.Out(0); return null;
                },
                summary = n => n.Get("mode", "") == "set" ? n.Get("name", "") + " = " + n.Get("value", "") : n.Get("name", "") + " " + (n.Get("mode", "") == "add" ? "+" : "−") + "= " + n.Get("value", ""),
            });
            // Runs through Web below; output 0 is "ok" and output 1 is "failed".
            Add(new NodeDef
            {
                type = "data.web", title = "Web request", category = "Data", help = "Calls a URL. The reply is in {response}, the HTTP status in {status}.",
                props = new[] { Text("url", "URL", "http://", null), Choice("method", "Method", "GET", Fixed("GET", "POST"), true, null), Multi("body", "Body (POST)", "", null) },
                outputs = new[] { "ok", "failed" },
                exec = Web, summary = n => n.Get("method", "") + " " + n.Get("url", ""),
            });
            // Writes the text through r.Log and continues.
            Add(new NodeDef
            {
                type = "data.log", title = "Log", category = "Data", help = "Writes a line to the graph log (handy for testing variables).",
                props = new[] { Text("text", "Text", "{user}: {message}", null) },
                exec = r => { r.Log(r.P("text")); r.Out(0); return null; },
                summary = n => n.Get("text", ""),
            });
        }

        // ---- behaviours ----
        static IEnumerator Delay(Run r)
        {
            // A negative or unparsable-to-negative time is clamped to 0, and an unparsable one
            // defaults to 1 s.
            yield return new WaitForSeconds(Mathf.Max(0, r.F("seconds", 1f)));
            // The pulse goes on only after the wait.
            r.Out(0);
        }

        /// <summary>
        /// An iterator that never waits; every path routes through Out and then ends.
        /// </summary>
        static IEnumerator Expression(Run r)
        {
            // face is tested with Unity's truth test below, so a destroyed face component counts
            // as absent.
            var face = r.App.face;
            // The name is trimmed so picker and typed names compare the same.
            var name = r.P("name").Trim();
            // Without a face or a chosen name the pulse still continues through "next" so the
            // chain is not cut short.
            if (!face || name.Length == 0) { r.Log(face ? "no expression chosen" : "no avatar loaded"); r.Out(0); yield break; }
            // Example: a strength of 1.5 becomes 1, and -0.2 becomes 0.
            var weight = Mathf.Clamp01(r.F("weight", 1f));
            // An unknown mode falls to the default and is treated as "hold for".
            switch (r.node.Get("mode", "hold for"))
            {
                // Sets the override and leaves it in place until something changes it.
                case "on": r.runner.SetExpression(name, weight); break;
                // Off is a weight of 0, not a removal.
                case "off": r.runner.SetExpression(name, 0f); break;
                // Toggle switches off only if the override currently has positive weight;
                // otherwise it turns on at the chosen strength.
                case "toggle": r.runner.SetExpression(name, face.Overrides.TryGetValue(name, out var w) && w > 0f ? 0f : weight); break;
                // Holding passes the time, defaulting to 5 s, and a callback for the end.
                default: // hold for
                    // "ended" is fired later by the runner's hold callback, while "next" continues
                    // immediately below.
                    r.runner.HoldExpression(name, weight, r.F("seconds", 5f), () => r.OutLater(1));
                    // Leaves the switch so "next" fires below as it does for the other modes.
                    break;
            }
            // "next" fires for every mode.
            r.Out(0); yield break;
        }

        // Sets a VRChat expressions menu item. "hold for" restores the previous value afterwards;
        // "ended" fires when the hold is done.
        static IEnumerator AvatarToggle(Run r)
        {
            // A missing controller or an unknown item both log and continue out of "next".
            var fx = r.App.fx;
            // The item is the menu path picked from ToggleOptions, or typed.
            string want = r.P("item");
            // The controller is tested with Unity's truth test before it is used.
            var c = fx ? fx.FindControl(want) : null;
            // Only the missing-controller case reports "no avatar loaded".
            if (c == null) { r.Log(fx ? "no menu item \"" + want + "\"" : "no avatar loaded"); r.Out(0); yield break; }
            // Any mode other than "hold for" goes to SetControl below.
            string mode = r.node.Get("mode", "toggle");
            // Hold for: set the item, continue, wait, then put the old value back.
            if (mode == "hold for")
            {
                // A radial puppet drives a parameter through its sub-parameters rather than its
                // own param.
                bool puppet = c.type == VTAnimatorData.ControlType.RadialPuppet;
                // A puppet with no sub-parameters falls back to an empty parameter name.
                string p = puppet ? (c.subParams.Length > 0 ? c.subParams[0] : "") : c.param;
                // The value is read before anything is set so the restore puts back the prior
                // state (for example 0.3 on a slider), not a fixed 0.
                float before = fx.Get(p);              // back to whatever it was, not 0
                // A slider takes the Amount directly; any other item is flipped through
                // SetControl.
                if (puppet) fx.Set(p, r.F("amount", 1f));
                else fx.SetControl(c, "toggle", 1f);
                // "next" is sent before the wait, so the chain does not pause for the hold.
                r.OutLater(0);
                // Defaults to 10 s when the time cannot be parsed.
                yield return new WaitForSeconds(r.F("seconds", 10f));
                // The fx check guards against the controller having gone away during the wait, as
                // when the avatar was unloaded; the "ended" output still fires either way.
                if (fx) fx.Set(p, before);
                // "ended" is sent after the restore.
                r.OutLater(1);
            }
            else
            {
                // "set amount" is passed to SetControl as "amount"; on, off and toggle pass
                // through unchanged, and the amount goes with every mode.
                fx.SetControl(c, mode == "set amount" ? "amount" : mode, r.F("amount", 1f));
                // The non-hold modes continue at once.
                r.Out(0);
            }
        }

        /// <summary>
        /// Starts a dance, sends "next", then waits for that dance to stop before sending
        /// "finished".
        /// </summary>
        static IEnumerator Dance(Run r)
        {
            // The dance player is read once and used for the whole wait.
            var mmd = r.App.mmd;
            // Trimmed so "!dance  snow " still matches.
            var want = r.P("dance").Trim();
            // With an empty library or no match, neither output fires, so the chain stops here.
            if (mmd.Dances.Count == 0) { r.Log("no dances in the library"); yield break; }
            // Exact title match wins; otherwise the first dance whose title or file name contains
            // the text, so "!dance snow" can pick a partial match. Empty text behaves like
            // "random".
            var d = want.Length == 0 || want.Equals("random", StringComparison.OrdinalIgnoreCase)
                ? mmd.Dances[UnityEngine.Random.Range(0, mmd.Dances.Count)]
                : mmd.Dances.FirstOrDefault(x => x.title.Equals(want, StringComparison.OrdinalIgnoreCase))
                  ?? mmd.Dances.FirstOrDefault(x => x.title.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 || x.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
            // An unmatched name also ends the chain without output.
            if (d == null) { r.Log("no dance matching \"" + want + "\""); yield break; }
            // {dance} is set before Play so that nodes reached from "next" see the chosen title.
            r.ctx["dance"] = d.title;
            // Starts the chosen dance.
            mmd.Play(d);
            // "next" is sent before the waits below.
            r.OutLater(0);
            // "Finished" when the dance ends or gets stopped; stop waiting for it to start after 20 s.
            float timeout = Time.unscaledTime + 20f;
            while (mmd.Playing != d && Time.unscaledTime < timeout) yield return null;
            while (mmd.Playing == d) yield return null;
            // Also reached when the dance never started within 20 s: the second loop then ends at
            // once and "finished" fires.
            r.OutLater(1);
        }

        /// <summary>
        /// Sends one request and routes by its result; the reply is left in the chain's variables.
        /// </summary>
        static IEnumerator Web(Run r)
        {
            var url = r.P("url");
            // The method text is passed to UnityWebRequest as stored; only "POST" gets a body.
            var method = r.node.Get("method", "GET");
            // The using declaration disposes the request when the coroutine ends.
            using var req = new UnityWebRequest(url, method);
            // A download handler is needed for the reply text to be readable afterwards.
            req.downloadHandler = new DownloadHandlerBuffer();
            // GET sends no body and no Content-Type.
            if (method == "POST")
            {
                // The body is read through r.P before it is encoded.
                var body = r.P("body");
                // The body is sent as UTF-8 bytes.
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                // A body whose first non-blank character is "{" is sent as JSON, anything else as
                // plain text.
                req.SetRequestHeader("Content-Type", body.TrimStart().StartsWith("{") ? "application/json" : "text/plain");
            }
            // Unity's timeout is in seconds, so a request still unanswered after 15 s fails.
            req.timeout = 15;
            // Waits until the request completes or fails.
            yield return req.SendWebRequest();
            // Status and response are set before branching, so the "failed" output can still read
            // an error page's body and code; status is 0 when no reply arrived.
            r.ctx["status"] = req.responseCode.ToString();
            // An empty reply is stored as an empty string.
            r.ctx["response"] = req.downloadHandler.text ?? "";
            // Any result other than Success, including an HTTP error status such as 404, goes out
            // of "failed" after logging.
            if (req.result == UnityWebRequest.Result.Success) r.Out(0);
            else { r.Log(url + ": " + req.error); r.Out(1); }
        }

        /// <summary>
        /// Backs the Compare node: returns true or false for a, the operator and b.
        /// </summary>
        static bool Compare(string a, string op, string b)
        {
            // The non-short-circuit & is required: with && the second TryParse would not run when
            // the first fails, leaving y unassigned and the compile failing. Numeric comparison
            // only when both sides parse, so "10" > "9" is true numerically while "10" vs "abc"
            // compares as text.
            bool numeric = float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                           & float.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y);
            // string.Compare treats null as less than any string, so an unset variable sorts below
            // everything.
            int cmp = numeric ? x.CompareTo(y) : string.Compare(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
            // Example: "5" == "5.0" is true, since both parse. The ordering operators use cmp,
            // while "contains" and "starts with" test the untrimmed text case-insensitively. "is
            // empty" ignores b and is true for null, empty or blank a, and an unknown operator
            // gives false.
            return op switch
            {
                "==" => cmp == 0, "!=" => cmp != 0, ">" => cmp > 0, "<" => cmp < 0, ">=" => cmp >= 0, "<=" => cmp <= 0,
                "contains" => (a ?? "").IndexOf(b ?? "", StringComparison.OrdinalIgnoreCase) >= 0,
                "starts with" => (a ?? "").StartsWith(b ?? "", StringComparison.OrdinalIgnoreCase),
                "is empty" => string.IsNullOrWhiteSpace(a),
                _ => false,
            };
        }
    }
}
