// A thrown prop: reports its collisions to the manager, at most one every 0.12 s.
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Props
{
    public class ThrownProp : MonoBehaviour
    {
        public static readonly List<ThrownProp> Active = new List<ThrownProp>();

        public PropManager manager;
        float lastSound;

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        void OnCollisionEnter(Collision c)
        {
            // Contacts within 0.12 s of the last reported one are dropped, so a bouncing prop
            // reports once.
            if (Time.time - lastSound < 0.12f) return; // one press, one thud
            lastSound = Time.time;
            manager.OnPropHit(c, c.collider.GetComponent<HeadHitbox>());
        }
    }

    // Heavier balls. Scaled per ball by `scale`.
    public class ExtraGravity : MonoBehaviour
    {
        public float scale = 1f;
        Rigidbody rb;
        void Awake() { rb = GetComponent<Rigidbody>(); }
        void FixedUpdate()
        {
            // Added on top of normal gravity each physics step, so scale 1 makes the ball fall
            // with twice the pull.
            if (rb) rb.AddForce(Physics.gravity * scale, ForceMode.Acceleration);
        }
    }
}
