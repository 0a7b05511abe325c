using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using VTuber.App;
using VTuber.Runtime;

namespace VTuber.Avatar
{
    /// <summary>
    /// Plays the tree's active body clip after the animator has run.
    ///
    /// Two modes:
    ///  · 1 — Current.SampleAnimation() straight onto the avatar.
    ///  · otherwise — a manually evaluated PlayableGraph → AnimationPlayableOutput →
    ///                AnimationClipPlayable on the Animator.
    /// While a clip plays, head tracking is switched off and the camera can be moved to a
    /// full-body view; both are restored when it ends.
    /// </summary>
    [DefaultExecutionOrder(110)]
    public class ActionPlayer : MonoBehaviour
    {
        /// <summary>
        /// Static, so it switches every ActionPlayer at once.
        /// </summary>
        public static int Mode = 1;             // 1 = SampleAnimation, otherwise the playable graph
        public FxAnimator fx;
        public Animator animator;
        /// <summary>Put the camera on the whole body while a clip is playing; the previous view
        /// is restored afterwards.</summary>
        public bool fullBodyCamera = true;

        AppController app;
        PlayableGraph graph;
        AnimationClipPlayable playable;
        float savedHeadWeight;
        bool savedView;
        int diag = 2;
        public AnimationClip Current { get; private set; }

        void Start() => app = AppController.Instance;

        void LateUpdate()
        {
            if (!fx || !animator || !app) return;
            var (clip, start, loop) = fx.ActiveBody;
            // An MMD motion playing counts as no clip, which ends any running action through
            // Switch.
            if (app.mmd && app.mmd.Playing != null) clip = null;  // an MMD motion takes precedence
            if (clip != Current) Switch(clip);
            if (!Current || !graph.IsValid()) return;

            // The floor avoids a divide by zero in the modulo for zero-length clips.
            float len = Mathf.Max(0.01f, Current.length);
            // Looping clips wrap the elapsed time; others hold on their last frame.
            float t = loop ? (start % len) : Mathf.Min(start, len);
            var lArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var armBefore = lArm ? lArm.localRotation : Quaternion.identity;
            // Sampling after the animator (execution order 110, LateUpdate) overrides its pose for
            // this frame.
            if (Mode == 1) Current.SampleAnimation(animator.gameObject, t);
            else { playable.SetTime(t); graph.Evaluate(); }
            if (diag-- > 0 && lArm)      // only the first two frames
                Debug.Log($"[Action] t={t:0.00} arm moved {Quaternion.Angle(armBefore, lArm.localRotation):0.0}°");
        }

        /// <summary>Stop the current action now.</summary>
        public void EndNow()
        {
            if (Current) Switch(null);
        }

        void Switch(AnimationClip clip)
        {
            bool wasPlaying = Current != null;
            // A graph is rebuilt on every clip change, including one action switching straight to
            // another.
            if (graph.IsValid()) graph.Destroy();
            Current = clip;
            if (clip)
            {
                graph = PlayableGraph.Create("VRChat Action");
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                var output = AnimationPlayableOutput.Create(graph, "Body", animator);
                playable = AnimationClipPlayable.Create(graph, clip);
                playable.SetApplyFootIK(true);
                output.SetSourcePlayable(playable);
                graph.Play();
                // Begin runs only when going from idle to playing, so a direct switch between
                // clips keeps the first saved head weight and view.
                if (!wasPlaying) Begin();
                Debug.Log($"[Action] playing {clip.name} ({clip.length:0.0}s{(clip.isLooping ? ", loop" : "")})");
            }
            else if (wasPlaying) End();
        }

        void Begin()     // one clip at a time, so save/restore needs no stack
        {
            if (app.pose) app.pose.externalMotion = true;
            if (app.face) { savedHeadWeight = app.face.headWeight; app.face.headWeight = 0f; }
            savedView = false;
            if (fullBodyCamera && app.mmd) { app.mmd.SaveView(); app.mmd.FullBodyView(); savedView = true; }
        }
        void End()
        {
            if (app.pose) app.pose.externalMotion = false;
            if (app.face) app.face.headWeight = savedHeadWeight;
            if (savedView && app.mmd) app.mmd.RestoreView();
            savedView = false;
            Debug.Log("[Action] back to idle");
        }

        void OnDestroy()
        {
            if (graph.IsValid()) graph.Destroy();
            // Restores tracking and camera if the object goes away mid-action.
            if (Current && app) End();
        }
    }
}
