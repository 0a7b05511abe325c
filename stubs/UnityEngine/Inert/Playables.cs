// Stand-in of the Unity engine (not Unity's code): Playables and animation playables. Inert: a graph
// is valid from Create until Destroy and evaluates nothing.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public interface IPlayable { }

    public partial struct PlayableGraph
    {
        static readonly HashSet<int> live = new();
        static int next;
        int handle;
        public static PlayableGraph Create(string name) { lock (live) { live.Add(++next); return new PlayableGraph { handle = next }; } }
        public bool IsValid() { lock (live) return handle != 0 && live.Contains(handle); }
        public void Destroy() { lock (live) live.Remove(handle); }
        public void Play() { }
        public void Evaluate(float deltaTime = 0f) { }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable : IPlayable
    {
        /// <summary>
        /// Returns the default struct and ignores the graph and clip, whereas Unity's Create
        /// returns a valid playable owned by that graph; AnimationPlayableOutput.Create does the
        /// same here.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => default;
        public void SetTime(double value) { }
        public void SetApplyFootIK(bool value) { }
    }

    public partial struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;
        public void SetSourcePlayable<U>(U value) where U : struct, IPlayable { }
    }

    // Unity's constraint components: listed as allowed on avatars, never driven here.
    public sealed partial class ParentConstraint : Behaviour { }
    public sealed partial class PositionConstraint : Behaviour { }
    public sealed partial class RotationConstraint : Behaviour { }
    public sealed partial class ScaleConstraint : Behaviour { }
    public sealed partial class AimConstraint : Behaviour { }
    public sealed partial class LookAtConstraint : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public static partial class SplashScreen
    {
        public static bool isFinished => true;
    }
}
