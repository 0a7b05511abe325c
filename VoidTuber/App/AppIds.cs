/*
 * Collects app-wide compile-time constants: the Discord and Twitch client IDs and the base address
 * for help documentation.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using GLTFast;
using Klak.Spout;
using UnityEngine;
using UnityEngine.UI;

namespace VTuber.App
{
    public static class AppIds
    {
        /// <summary>
        /// Because these are const, the compiler copies each value into the code that uses it.
        /// </summary>
        public const string Discord = "YOUR_DISCORD_CLIENT_ID";
        public const string Twitch = "YOUR_TWITCH_CLIENT_ID";
        public const string Help = "https://help.example/docs/";
    }
}
