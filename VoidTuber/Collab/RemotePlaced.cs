/*
 * Pairs a PropManager.Placed entry with its sha, ext and size values; it holds no logic.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using UnityEngine;
using VTuber.Props;

namespace VTuber.Collab
{
    public class RemotePlaced
    {
        public PropManager.Placed placed;
        public string sha;
        public string ext;
        public long size;
    }
}
