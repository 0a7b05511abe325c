/*
 * Keeps every enabled sender in a shared static list, added on enable and removed on disable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VTuber.Runtime
{
    /// <summary>A contact that emits.</summary>
    public class VTContactSender : VTContact
    {
        public static readonly List<VTContactSender> All = new List<VTContactSender>();
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);
    }
}
