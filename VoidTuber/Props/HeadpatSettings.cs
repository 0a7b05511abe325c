/*
 * Holds the saved headpat options, and PatStyle, whose Clamped returns a bounded copy: for
 * example, seconds 20 becomes 15 and size 0.1 becomes 0.2.
 */
using System;
using UnityEngine;

namespace VTuber.Props
{
    [Serializable] public class HeadpatSettings
    {
        public string item = "";
        public float size = 1f;
        public float speed = 1f;
        public float height;
        public float squash = 0.18f;
        public float seconds = 3f;    // how long one pat lingers
        public bool partnersCanPat = true;
    }

    // A pat's values; Clamped() applies the hard caps.
    public struct PatStyle
    {
        public float seconds, size, height, squash, speed;
        /// <summary>
        /// The receiver is left unchanged; each field is clamped independently.
        /// </summary>
        public PatStyle Clamped()
        {
            return new PatStyle
            {
                seconds = Mathf.Clamp(seconds, 0.3f, 15f),
                size = Mathf.Clamp(size, 0.2f, 3f),
                height = Mathf.Clamp(height, -0.3f, 0.5f),
                squash = Mathf.Clamp(squash, 0f, 0.5f),
                speed = Mathf.Clamp(speed, 0.2f, 3f),
            };
        }
    }
}
