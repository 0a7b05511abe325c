/*
 * Opens one OscReceiver per port and drains both each frame, sending messages to OnVrc or OnVmc.
 * OnVrc passes versioned v2 face-tracking parameters to the TrackingHub as expressions, eyelids
 * and gaze. It forwards other avatar parameters, except unversioned FT/ ones, to the app's
 * FxAnimator. OnVmc handles VMC blendshapes and bones plus the /VTL gaze, arm, hand and torso
 * messages. OnEnable finds or adds the hub before opening the receivers; Restart reopens them on
 * the current ports and OnDisable closes them.
 */
using System;
using UnityEngine;

namespace VTuber.Tracking
{
    // Listens for tracking over OSC and feeds the TrackingHub: avatar parameters from a
    // face-tracking tool on one port, VMC (and the webcam tracker's /VTL messages) on the other.
    public class TrackingInputs : MonoBehaviour
    {
        public int vrchatPort = 9000;
        public int vmcPort = 39539;
        /// <summary>
        /// Holds the last open failure; if both ports fail, only the second message remains.
        /// </summary>
        public string LastError;

        OscReceiver vrc;
        OscReceiver vmc;
        TrackingHub hub;
        const string ParamPrefix = "/avatar/parameters/";
        /// <summary>
        /// Kept between messages because each eye axis arrives separately and SetGaze needs both
        /// eyes.
        /// </summary>
        float eyeLX, eyeLY, eyeRX, eyeRY;

        /// <summary>
        /// Zero while a receiver is not open.
        /// </summary>
        public long VrcCount => vrc?.Received ?? 0L;
        public long VmcCount => vmc?.Received ?? 0L;

        void OnEnable()
        {
            hub = GetComponent<TrackingHub>();
            // The hub must exist before Restart, since the handlers call it without a null check.
            if (!hub) hub = gameObject.AddComponent<TrackingHub>();
            Restart();
        }

        public void Restart()
        {
            Close();
            LastError = null;
            // Each port is opened separately, so one bad port leaves the other working; a failed
            // receiver stays null and Update skips it.
            try { vrc = new OscReceiver(vrchatPort); }
            catch (Exception e) { LastError = $"port {vrchatPort}: {e.Message}"; }
            try { vmc = new OscReceiver(vmcPort); }
            catch (Exception e) { LastError = $"port {vmcPort}: {e.Message}"; }
            if (LastError != null) Debug.LogWarning("[Tracking] " + LastError);
        }

        void Update()
        {
            vrc?.Drain(OnVrc, 20000);
            vmc?.Drain(OnVmc, 20000);
        }

        void OnVrc(OscMessage m)
        {
            if (!m.address.StartsWith(ParamPrefix) || m.args.Length == 0
                || !(m.args[0] is float || m.args[0] is int || m.args[0] is bool)) return;
            string name = m.address.Substring(ParamPrefix.Length);
            // Example: FT/v2/EyeLid becomes EyeLid and reaches the hub; FT/Foo takes the else
            // branch and is dropped; Foo is forwarded to the animator.
            if (name.StartsWith("FT/")) name = name.Substring(3);
            if (name.StartsWith("v2/"))
            {
                name = name.Substring(3);
            }
            else
            {
                // Other parameters drive the avatar's own animator, unversioned FT/ ones excepted.
                VTuber.Avatar.FxAnimator fx = VTuber.App.AppController.Instance ? VTuber.App.AppController.Instance.fx : null;
                // The raw address is checked because name has already lost its FT/ prefix.
                if (fx && !m.address.Substring(ParamPrefix.Length).StartsWith("FT/"))
                    fx.Set(m.address.Substring(ParamPrefix.Length), m.F(0));
                return;
            }
            // Int and bool values pass the filter above, but only floats reach the hub.
            if (!(m.args[0] is float)) return;
            float v = m.F(0);
            hub.Touch("VRCFT (OSC " + vrchatPort + ")");
            switch (name)
            {
                case "EyeLid":
                    SetLid("Left", v);
                    SetLid("Right", v);
                    return;
                case "EyeLidLeft":
                    SetLid("Left", v);
                    return;
                case "EyeLidRight":
                    SetLid("Right", v);
                    return;
                case "EyeX":
                    eyeLX = eyeRX = v;
                    Gaze();
                    return;
                case "EyeY":
                    eyeLY = eyeRY = v;
                    Gaze();
                    return;
                case "EyeLeftX":
                    eyeLX = v;
                    Gaze();
                    return;
                case "EyeLeftY":
                    eyeLY = v;
                    Gaze();
                    return;
                case "EyeRightX":
                    eyeRX = v;
                    Gaze();
                    return;
                case "EyeRightY":
                    eyeRY = v;
                    Gaze();
                    return;
                default:
                    // Signed parameters split into two non-negative expressions: -0.4 gives 0 to
                    // plus and 0.4 to minus.
                    if (ExpressionMap.SignedVrcft.TryGetValue(name, out var pair))
                    {
                        hub.SetExpression(pair.plus, Mathf.Max(0f, v));
                        hub.SetExpression(pair.minus, Mathf.Max(0f, -v));
                        return;
                    }
                    // Names ending in a digit or in "Negative" are skipped rather than sent as
                    // expressions, and so is the empty name a bare prefix leaves.
                    if (name.Length == 0 || char.IsDigit(name[name.Length - 1]) || name.EndsWith("Negative")) return;
                    // Other expression values are clamped to 0..1.
                    hub.SetExpression(name, Mathf.Clamp01(v));
                    return;
            }
        }

        void SetLid(string side, float open)
        {
            // Openness up to 0.75 maps to closing and above it to widening: 0.375 gives closed 0.5
            // and wide 0; 0.875 gives closed 0 and wide 0.5.
            hub.SetExpression("EyeClosed" + side, Mathf.Clamp01(1f - open / 0.75f));
            hub.SetExpression("EyeWide" + side, Mathf.Clamp01((open - 0.75f) / 0.25f));
        }

        void Gaze()
        {
            hub.SetGaze(new Vector2(eyeLX, eyeLY), new Vector2(eyeRX, eyeRY));
        }

        void OnVmc(OscMessage m)
        {
            switch (m.address)
            {
                // Only blendshape messages mark the VMC source as active.
                case "/VMC/Ext/Blend/Val":
                {
                    hub.Touch("VMC (OSC " + vmcPort + ")");
                    string name = m.S(0);
                    if (name != null) hub.SetExpression(name, Mathf.Clamp01(m.F(1)));
                    break;
                }
                case "/VTL/Gaze":
                    hub.SetGaze(new Vector2(m.F(0), m.F(1)), new Vector2(m.F(2), m.F(3)));
                    break;
                case "/VTL/Arm":
                {
                    if (m.args.Length < 8) break;
                    // Arg 0 picks the side and is masked to 0 or 1, so 3 selects 1.
                    TrackingHub.ArmSample arm = hub.Arms[(int)m.F(0) & 1];
                    arm.weight = m.F(1);
                    arm.time = Time.unscaledTime;
                    // Weight and time are stored even when the sample is off; the negated test
                    // also rejects NaN, and the vectors keep their last values.
                    if (!(arm.weight > 0f)) break;
                    arm.upper = new Vector3(m.F(2), m.F(3), m.F(4));
                    arm.fore = new Vector3(m.F(5), m.F(6), m.F(7));
                    break;
                }
                case "/VTL/Hand":
                {
                    // 28 args: side, weight, two vectors, 15 flex values (args 8..22) and 5 spread
                    // values (args 23..27).
                    if (m.args.Length < 28) break;
                    TrackingHub.HandSample hand = hub.Hands[(int)m.F(0) & 1];
                    hand.weight = m.F(1);
                    hand.time = Time.unscaledTime;
                    if (hand.weight <= 0f) break;
                    hand.fwd = new Vector3(m.F(2), m.F(3), m.F(4));
                    hand.side = new Vector3(m.F(5), m.F(6), m.F(7));
                    for (int i = 0; i < 15; i++) hand.flex[i] = m.F(8 + i);
                    for (int i = 0; i < 5; i++) hand.spread[i] = m.F(23 + i);
                    break;
                }
                case "/VTL/Torso":
                    // Arg 0 works as a presence flag; zero, negative or NaN skips the update.
                    if (!(m.F(0) > 0f)) break;
                    hub.TorsoYaw = m.F(1);
                    hub.TorsoRoll = m.F(2);
                    hub.TorsoTime = Time.unscaledTime;
                    break;
                case "/VMC/Ext/Bone/Pos":
                {
                    string bone = m.S(0);
                    if (bone == null || m.args.Length < 8) break;
                    // Args 1..3 are the position and args 4..7 the rotation as x, y, z, w.
                    var rot = new Quaternion(m.F(4), m.F(5), m.F(6), m.F(7));
                    if (bone == "Head")
                    {
                        hub.SetHead(rot);
                        hub.HeadPosition = new Vector3(m.F(1), m.F(2), m.F(3));
                        break;
                    }
                    if (bone == "LeftEye" || bone == "RightEye")
                    {
                        Vector3 euler = rot.eulerAngles;
                        // DeltaAngle folds 0..360 into -180..180, and 30 degrees maps to 1:
                        // euler.y 345 gives x -0.5, and euler.x 15 gives y -0.5.
                        var gaze = new Vector2(Mathf.DeltaAngle(0f, euler.y) / 30f, -Mathf.DeltaAngle(0f, euler.x) / 30f);
                        // The other eye keeps the hub's current gaze.
                        if (bone == "LeftEye") hub.SetGaze(gaze, hub.GazeRight);
                        else hub.SetGaze(hub.GazeLeft, gaze);
                        break;
                    }
                    // Any other name matching a HumanBodyBones member is stored; unmatched names
                    // are dropped.
                    if (Enum.TryParse(bone, out HumanBodyBones b))
                    {
                        hub.Bones[b] = rot;
                        hub.BonesLastSeen = Time.unscaledTime;
                    }
                    break;
                }
            }
        }

        void Close()
        {
            // Null-conditional disposal tolerates receivers that never opened.
            vrc?.Dispose();
            vrc = null;
            vmc?.Dispose();
            vmc = null;
        }

        /// <summary>
        /// OnEnable reopens both receivers via Restart.
        /// </summary>
        void OnDisable() { Close(); }
    }
}
