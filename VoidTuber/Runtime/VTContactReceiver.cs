using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>A contact reaction.</summary>
    public class VTContactReceiver : VTContact
    {
        public static readonly List<VTContactReceiver> All = new List<VTContactReceiver>();
        /// <summary>
        /// Same registry pattern as for senders, tracking enabled receivers only.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        public enum Kind { Constant, OnEnter, Proximity }

        public Kind receiverType;
        public bool localOnly;
        /// <summary>
        /// Turning off both allowSelf and allowOthers leaves nothing that can count for this
        /// receiver.
        /// </summary>
        public bool allowSelf = true;   // whether contacts on your own avatar count at all
        public bool allowOthers = true; // whether other users' avatars' contacts count
        public float minVelocity;       // speed threshold
        public string parameter = "";
    }
}
