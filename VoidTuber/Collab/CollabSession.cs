/*
 * Runs a collab session on the main thread. Begin holds an invite until Answer starts a CollabNet,
 * and Update then drains that network's events, moving the state from Connecting to InCollab and
 * sending each partner message to a handler chosen by its first byte. Each partner becomes a
 * Member. Their avatar file is fetched from the shared store by file id, unsealed and sha-checked
 * off the main thread, then built through AvatarFactory and placed in a numbered slot. Outgoing
 * traffic is meta JSON every two seconds, pose and toggle datagrams from LateUpdate, props JSON
 * and prop events. Prop files take the same store, download and hash-check route, tracked per sha
 * in remoteFiles, and Leave tears everything down and deletes the cache directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using VTuber.Avatar;
using VTuber.Props;
using VTuber.Util;

namespace VTuber.Collab
{
    /// <summary>
    /// One of these per app. It streams the local avatar's pose and details to
    /// the partners in a collab, and shows each partner's avatar, with their
    /// props, beside it.
    ///
    /// It never touches the user's own avatar: a partner's avatar is loaded
    /// separately through AvatarFactory and placed in its own slot.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    public class CollabSession : MonoBehaviour
    {
        // ---- Props: shared files, placements and events ----------------------

        /// <summary>What's been shared to the store from this machine: sha256-of-
        /// file ↔ file id ↔ library item, so placements and events can name files
        /// by id and the bytes only travel once.</summary>
        class Shared
        {
            /// <summary>
            /// sha is the file's SHA-256 as lowercase hex, ext is the lowercased extension with its
            /// dot, and fid is the store id derived from the sha's bytes.
            /// </summary>
            public string sha, ext, fid;
            public long size;
            /// <summary>
            /// stored means the store has reported the fid. uploading stops a second upload from
            /// starting, and it is reset when the store confirms the file or the upload task
            /// faults.
            /// </summary>
            public bool stored, uploading;
            /// <summary>
            /// Together with size, mtime decides whether Share must rehash: a change to either
            /// builds a new entry with a new sha.
            /// </summary>
            public System.DateTime mtime;
        }

        /// <summary>A prop file knowable from a partner's message: where it comes
        /// from, where it will live here, and whether it's been checked. Kept
        /// until the session ends.</summary>
        class RemoteFile
        {
            /// <summary>
            /// path is the final location in the prop cache, named sha plus ext, so the same
            /// content always maps to one file here.
            /// </summary>
            public string sha, ext, fid, path;
            public long size;
            // 0 needed → 1 downloading → 2 unsealing → 3 ready. 4: unusable.
            public int state;
            /// <summary>
            /// Set once state reaches 3. It is either the verified download or a local library item
            /// that has the same sha.
            /// </summary>
            public PropManager.LibItem item;
            /// <summary>
            /// Callbacks queued while the file isn't ready. On success each is called once with the
            /// item; when the file is marked unusable they are dropped without being called.
            /// </summary>
            public readonly List<System.Action<PropManager.LibItem>> waiting = new List<System.Action<PropManager.LibItem>>();
        }

        /// <summary>
        /// Keyed by local file path, not by sha, so the mtime and size check in Share can tell when
        /// a library file has changed.
        /// </summary>
        readonly Dictionary<string, Shared> shared = new Dictionary<string, Shared>();
        /// <summary>
        /// Keyed by sha. Entries last until ClearProps, so one download serves every placement and
        /// event that names the same content.
        /// </summary>
        readonly Dictionary<string, RemoteFile> remoteFiles = new Dictionary<string, RemoteFile>();
        /// <summary>
        /// Lets RequestFile skip downloading a partner's file when the same bytes are already in
        /// our own shared library.
        /// </summary>
        readonly Dictionary<string, PropManager.LibItem> localBySha = new Dictionary<string, PropManager.LibItem>();
        /// <summary>
        /// Bounded at 128 entries in OnEvent, oldest dropped first; it is what makes the repeat
        /// send of an event get ignored.
        /// </summary>
        readonly Queue<string> recentEvents = new Queue<string>(); // partner id + event id
        /// <summary>
        /// Null forces the next UpdateProps check to send, because no built JSON equals null.
        /// </summary>
        string lastPropsSent;
        /// <summary>
        /// Both are measured on Time.unscaledTime, so pausing or slowing game time doesn't stall
        /// prop updates.
        /// </summary>
        float nextPropsCheck, nextPropsResend;
        PropManager props;
        /// <summary>
        /// Caps both what BuildPropsJson sends and what OnProps accepts from one partner.
        /// </summary>
        const int MaxPropsPerMember = 32;

        /// <summary>
        /// Lives inside the collab cache directory, so when Bind or Leave deletes that directory,
        /// downloaded prop files go with it.
        /// </summary>
        static string PropCacheDir => System.IO.Path.Combine(CacheDir, "props");

        /// <summary>Wires the app-level prop system to this session's network.</summary>
        public void BindProps(PropManager p)
        {
            props = p;
            // Nothing here unsubscribes, so binding twice would run OnPropFired twice for each
            // event.
            props.Fired += OnPropFired;
        }

        /// <summary>Forget everything partner-related, and take the partners'
        /// files and their pat off this machine, so they can't keep playing
        /// after the session is over.</summary>
        void ClearProps()
        {
            // Only untrusted items are forgotten. A remote entry that reused a local library item
            // with the same sha keeps that item.
            foreach (var f in remoteFiles.Values)
                if (f.item != null && f.item.untrusted && props) props.Forget(f.path);
            // Drops the pat file that PlayEvent adopted from a partner.
            if (props) props.PartnerPatItem = null;
            // Local shared entries are cleared as well, since their fids came from the Crypto of
            // the net being left.
            remoteFiles.Clear();
            shared.Clear();
            localBySha.Clear();
            recentEvents.Clear();
            lastPropsSent = null;
        }

        /// <summary>
        /// Returns the hash as 64 lowercase hex characters, which is the form HexSha and FileRef
        /// accept.
        /// </summary>
        static string Sha256(string path)
        {
            using (var f = File.OpenRead(path))
            using (var h = SHA256.Create())
                return string.Concat(h.ComputeHash(f).Select(x => x.ToString("x2")));
        }

        /// <summary>Registers one file as a prop file, by its sha, and uploads it
        /// if asked to and it isn't in the store yet.</summary>
        Shared Share(PropManager.LibItem item, bool upload)
        {
            // Without net there is no Crypto to derive a file id from, so nothing can be
            // registered outside a session.
            if (item == null || net == null) return null;
            string ext = Path.GetExtension(item.path).ToLowerInvariant();
            if (PropSecurity.KindFor(ext) == null) return null; // textures aren't props
            FileInfo fi;
            try
            {
                fi = new FileInfo(item.path);
                // Files over 24 MiB (25,165,824 bytes) are never shared; FileRef rejects
                // references above the same limit on the receiving side.
                if (!fi.Exists || fi.Length > 24L * 1024 * 1024) return null;
            }
            catch { return null; }

            // Rehashes only when a path is seen for the first time or its write time or length has
            // changed. Otherwise the cached entry, with its stored and uploading flags, is reused.
            if (!shared.TryGetValue(item.path, out var s) || s.mtime != fi.LastWriteTimeUtc || s.size != fi.Length)
            {
                string sha;
                // A read failure, for example the file being deleted since the length check,
                // simply leaves it unshared.
                try { sha = Sha256(item.path); } catch { return null; }
                s = new Shared
                {
                    sha = sha, ext = ext, size = fi.Length, mtime = fi.LastWriteTimeUtc,
                    fid = net.Crypto.FileId(HexToBytes(sha)),
                };
                shared[item.path] = s;
                // Maps the content back to this library item, so a partner naming the same sha is
                // served from the local file.
                localBySha[sha] = item;
            }
            // The store may have announced this fid before it was hashed here, so the flag is
            // refreshed from filesInStore on every call.
            if (filesInStore.Contains(s.fid)) s.stored = true;

            if (item.untrusted)
            {
                // A file that came from a partner is never uploaded from here:
                // it can only be named once it's already in the store.
                if (!s.stored) return null;
                return s;
            }
            // The entry is returned even while the upload runs, so a partner may hear of the sha
            // first; their FetchProp then waits for the store to announce the fid.
            if (upload && !s.stored && !s.uploading)
            {
                s.uploading = true;
                string path = item.path;
                // The key passed to Upload is the file's own sha as bytes, the same bytes the fid
                // was derived from.
                byte[] key = HexToBytes(s.sha);
                // Only a faulted upload clears the flag here, so a later call can retry; success
                // is marked by the FileStored event instead. The continuation may run off the main
                // thread.
                net.Upload(path, key, null).ContinueWith(t => { if (t.IsFaulted) s.uploading = false; });
                Debug.Log("[Collab] sending prop " + item.file);
            }
            return s;
        }

        void OnPropFileStored(string fid)
        {
            // Matches by fid, so every local path with the same content is marked at once.
            foreach (var s in shared.Values)
                if (s.fid == fid) { s.stored = true; s.uploading = false; }
        }

        /// <summary>When a collab begins, register the library's smaller files
        /// and send the pat file, so the first pat isn't waiting on an upload.</summary>
        void PrepareProps()
        {
            if (!props) return;
            foreach (var it in props.Library)
            {
                // Files under 8 MiB are only hashed and registered, not uploaded. A later
                // placement or event can then name them by sha without hashing on the spot.
                try { if (new FileInfo(it.path).Length < 8L * 1024 * 1024) Share(it, false); }
                catch { }
            }
            Share(props.PatItem(null), true);
        }

        /// <summary>
        /// Expects an even-length hex string: an odd trailing character is ignored, and a non-hex
        /// pair throws FormatException. A 64-character sha yields 32 bytes.
        /// </summary>
        static byte[] HexToBytes(string hex)
            => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        /// <summary>Tells the partners what's attached, checked every half second
        /// and sent only when it changed, or every four seconds regardless.</summary>
        void UpdateProps()
        {
            if (!props || net == null || Members.Count == 0) return;
            if (Time.unscaledTime < nextPropsCheck) return;
            nextPropsCheck = Time.unscaledTime + 0.5f;

            string json = BuildPropsJson();
            // Example: if the JSON is unchanged at t=10.5 and nextPropsResend is 12, this returns
            // early; at 12.0 the same JSON is resent and the next forced resend moves to 16.
            if (json == lastPropsSent && Time.unscaledTime < nextPropsResend) return;
            lastPropsSent = json;
            nextPropsResend = Time.unscaledTime + 4f; // keeps a late joiner in step
            // The message is one type byte followed by UTF-8 JSON. OnMessage on the receiving side
            // dispatches on that byte and ignores props messages of 65536 bytes or more.
            net.Send(null, new byte[] { PoseCodec.Props }
                .Concat(Encoding.UTF8.GetBytes(json)).ToArray());
        }

        // Fixed culture: a placement float can only ever be plain dotted digits.
        static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        string BuildPropsJson()
        {
            // Always yields a valid document, {"props":[]} when nothing qualifies, so detaching
            // everything still reaches partners as an empty list.
            var sb = new StringBuilder("{\"props\":[");
            int n = 0;
            // Only what's actually on our avatar is part of our collab appearance:
            // a placement waiting for a model this session isn't using must not
            // appear on them with nothing to show on our side.
            if (props.LocalRig)
                foreach (var p in props.Props)
                {
                    // Only props actually written are counted, so skipped scene or hidden props
                    // don't use up the 32 places.
                    if (n >= MaxPropsPerMember) break;
                    if (p.place == "Scene" || !p.visible || !props.AppliesToCurrentAvatar(p)) continue;
                    // The library item is found by file name. If none matches, Share gets null and
                    // the prop is skipped. Passing true starts the upload so the partner can fetch
                    // the file.
                    var sp = Share(props.Library.Find(x => x.file == p.file), true);
                    if (sp == null) continue;
                    // n++ > 0 puts a comma before every entry except the first.
                    if (n++ > 0) sb.Append(',');
                    // id and bone go through Json.Write. sha is hex from Sha256, and ext has
                    // already passed PropSecurity.KindFor in Share.
                    sb.Append("{\"id\":").Append(Json.Write(p.id))
                      .Append(",\"sha\":\"").Append(sp.sha).Append("\",\"ext\":\"").Append(sp.ext).Append('"')
                      .Append(",\"size\":").Append(sp.size)
                      .Append(",\"bone\":").Append(Json.Write(p.place))
                      .Append(",\"pos\":[").Append(F(p.position.x)).Append(',').Append(F(p.position.y)).Append(',').Append(F(p.position.z)).Append(']')
                      .Append(",\"rot\":[").Append(F(p.rotation.x)).Append(',').Append(F(p.rotation.y)).Append(',').Append(F(p.rotation.z)).Append(']')
                      .Append(",\"scale\":").Append(F(p.scale))
                      .Append(",\"face\":").Append(p.faceCamera ? "true" : "false")
                      .Append('}');
                }
            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// Matches the Sha256 output form exactly, so uppercase hex is rejected.
        /// </summary>
        static readonly Regex HexSha = new Regex("^[0-9a-f]{64}$");
        /// <summary>
        /// Used for both prop ids and event ids; the 12 hex characters of the event id made in
        /// OnPropFired fit it.
        /// </summary>
        static readonly Regex PropId = new Regex("^[0-9A-Za-z]{1,32}$");
        /// <summary>
        /// Peer ids are 16 lowercase hex characters, and an event's to field must match this before
        /// it is compared with any member.
        /// </summary>
        static readonly Regex PeerId = new Regex("^[0-9a-f]{16}$");

        /// <summary>
        /// JSON numbers arrive as double. A missing, non-numeric or NaN value gives def, and
        /// infinities clamp to min or max. Example: scale 9 with the range 0.01 to 5 becomes 5.
        /// </summary>
        static float Num(Dictionary<string, object> d, string k, float def, float min, float max)
            => d.TryGetValue(k, out var o) && o is double v && !double.IsNaN(v)
                ? Mathf.Clamp((float)v, min, max) : def;

        /// <summary>
        /// A missing or wrongly sized array gives Vector3.zero, while a bad element inside a good
        /// array zeroes only that axis.
        /// </summary>
        static Vector3 Vec(Dictionary<string, object> d, string k, float range)
        {
            if (!d.TryGetValue(k, out var o) || !(o is List<object> a) || a.Count != 3) return Vector3.zero;
            float C(object v) => v is double x && !double.IsNaN(x) ? Mathf.Clamp((float)x, -range, range) : 0;
            return new Vector3(C(a[0]), C(a[1]), C(a[2]));
        }

        /// <summary>Reads a file reference from a message: the sha, the type and
        /// the size all have to make sense. Nothing here fetches or trusts
        /// anything — that waits until the file has been downloaded and checked
        /// against its sha.</summary>
        static bool FileRef(Dictionary<string, object> d, out string sha, out string ext, out long size)
        {
            sha = d.TryGetValue("sha", out var s) ? s as string : null;
            ext = d.TryGetValue("ext", out var x) ? (x as string ?? "").ToLowerInvariant() : null;
            // A non-numeric size becomes 0 and fails the check, and a fractional size is truncated
            // by the cast.
            size = d.TryGetValue("size", out var n) && n is double v ? (long)v : 0;
            // This size is only what the sender claims; FetchProp separately checks the size the
            // store reports.
            return sha != null && HexSha.IsMatch(sha) && PropSecurity.KindFor(ext) != null
                && size > 0 && size <= 24L * 1024 * 1024;
        }

        void OnProps(Member m, string json)
        {
            // An identical repeat, such as the four-second resend, is skipped without parsing it
            // again.
            if (json == m.propsJson) return;
            m.propsJson = json;
            var root = Json.Parse(json) as Dictionary<string, object>;
            // Unparseable JSON leaves the previous wanted set in place, even though propsJson
            // already records the new text.
            if (root == null || !root.TryGetValue("props", out var pv) || !(pv is List<object> list)) return;

            // From here on the message replaces the whole wanted set, so any prop missing from it
            // is removed by ApplyMemberProps.
            m.wantedProps.Clear();
            // Entries past the 32nd are ignored even when some earlier ones are later skipped as
            // invalid, because Take runs before the checks.
            foreach (var raw in list.Take(MaxPropsPerMember))
            {
                if (!(raw is Dictionary<string, object> d)) continue;
                if (!FileRef(d, out var sha, out var ext, out var size)) continue;
                var id = d.TryGetValue("id", out var i) ? i as string : null;
                var bone = d.TryGetValue("bone", out var b) ? b as string : null;
                if (id == null || !PropId.IsMatch(id)) continue;
                if (bone == null || bone == "Scene") continue;   // only props on the avatar
                // Only a real bone, by name: unknown names and LastBone (a count,
                // not a bone) are ignored outright.
                if (!Enum.TryParse(bone, out HumanBodyBones place)
                    || !Enum.IsDefined(typeof(HumanBodyBones), place)
                    || place == HumanBodyBones.LastBone) continue;

                // A repeated id overwrites the earlier entry. Position is clamped to one unit per
                // axis, rotation to ±360 degrees, and scale to 0.01..5, defaulting to 1.
                m.wantedProps[id] = new RemotePlaced
                {
                    sha = sha, ext = ext, size = size,
                    placed = new PropManager.Placed
                    {
                        id = id,
                        name = "partner prop",
                        place = place.ToString(),
                        position = Vec(d, "pos", 1f),
                        rotation = Vec(d, "rot", 360f),
                        scale = Num(d, "scale", 1, 0.01f, 5),
                        faceCamera = d.TryGetValue("face", out var f) && f is bool faces && faces,
                        visible = true,
                    },
                };
            }
            ApplyMemberProps(m);
        }

        /// <summary>Makes a member's attached props match what they've said they
        /// want, adding or removing only what changed. The file downloads, its
        /// sha is checked, the prop is built by the same manager we use locally
        /// (so the same size and bounds limits apply) and parented under their
        /// rig. A prop that isn't ready yet simply isn't there yet.</summary>
        void ApplyMemberProps(Member m)
        {
            // Nothing is attached before the avatar has a rig. Load calls this again once the rig
            // exists, so props wanted earlier are not lost.
            if (!m.rig || !props) return;
            // The keys are copied with ToList because entries are removed during the loop.
            foreach (var id in m.propObjects.Keys.ToList())
            {
                var (sha, go) = m.propObjects[id];
                // An entry is dropped if it is no longer wanted, is now wanted with other content,
                // or its object was destroyed elsewhere. A null slot that is still loading stays,
                // because ReferenceEquals tells it apart from a destroyed object.
                if ((!m.wantedProps.TryGetValue(id, out var w) || w.sha != sha) || (!ReferenceEquals(go, null) && !go))
                {
                    if (go) Destroy(go);
                    m.propObjects.Remove(id);
                }
            }
            foreach (var kv in m.wantedProps)
            {
                if (m.propObjects.TryGetValue(kv.Key, out var held))
                {
                    // Already built: it is attached again so a changed bone, position or scale
                    // from the latest message takes effect.
                    if (held.Item2) props.Attach(held.Item2, kv.Value.placed, m.rig);
                    continue;
                }
                // Claiming the id before the request keeps a later ApplyMemberProps from
                // requesting the same prop again while the file downloads.
                m.propObjects[kv.Key] = (kv.Value.sha, null); // claimed; filled in when ready
                string id = kv.Key;
                // If the file is already verified, the callback runs before RequestFile returns;
                // otherwise it waits in that file's queue.
                RequestFile(kv.Value.sha, kv.Value.ext, kv.Value.size, item =>
                    SpawnMemberProp(m, id, kv.Value.sha, item));
            }
        }

        /// <summary>Builds one partner prop by the same manager we use locally,
        /// so the same size and bounds limits apply — and only attaches it if it
        /// was still wanted once the build finished. The sha it was built for is
        /// what <see cref="ApplyMemberProps"/> checks next time round.</summary>
        async void SpawnMemberProp(Member m, string id, string sha, PropManager.LibItem item)
        {
            // In Unity the await resumes on the main thread, so the checks below see the member's
            // current state.
            var go = await props.Instance(item);
            if (!go) return;
            // The object is discarded if the rig is gone, the member left, the id is no longer
            // wanted or now wants other content, the claim was dropped, or another object already
            // fills it.
            if (!m.rig || !Members.ContainsKey(m.id) || !m.wantedProps.TryGetValue(id, out var w)
                || w.sha != sha || !m.propObjects.TryGetValue(id, out var held) || held.Item2)
            {
                Destroy(go);
                return;
            }
            m.propObjects[id] = (sha, go);
            props.Attach(go, w.placed, m.rig);
        }

        /// <summary>Gets a prop file we've been told about, from the store. The
        /// callback always gets the file only once its sha has been re-checked —
        /// a partner can't shortcut that by naming the wrong id.</summary>
        void RequestFile(string sha, string ext, long size, System.Action<PropManager.LibItem> ready)
        {
            if (!remoteFiles.TryGetValue(sha, out var f))
            {
                f = new RemoteFile
                {
                    sha = sha, ext = ext, size = size, fid = net.Crypto.FileId(HexToBytes(sha)),
                    path = Path.Combine(PropCacheDir, sha + ext),
                };
                remoteFiles[sha] = f;
                // Content that is already in the local library needs no download and goes straight
                // to ready.
                if (localBySha.TryGetValue(sha, out var local)) { f.item = local; f.state = 3; }
            }
            // A ready file answers at once, inside this call, so callers must allow for the
            // callback running before RequestFile returns.
            if (f.state == 3) { ready(f.item); return; }
            if (f.state == 4) return; // couldn't be used: one log line, not one per pat
            // Each call tries FetchProp, which acts only on a state-0 file that the store has
            // announced; otherwise OnPropFileAvailable starts the fetch later.
            f.waiting.Add(ready);
            FetchProp(f);
        }

        void FetchProp(RemoteFile f)
        {
            // The fid must already have been announced by a FileAvailable event; until then the
            // file stays in state 0 with its waiters queued.
            if (f.state != 0 || !filesInStore.Contains(f.fid)) return;
            // The size checked is the one the store reports, not the one the partner claimed. A
            // missing or non-positive size also marks the file unusable.
            long size = storeSizes.TryGetValue(f.fid, out var s) ? s : 0;
            if (size <= 0 || size > 25L * 1024 * 1024) { Unusable(f, "too large"); return; }
            f.state = 1;
            Directory.CreateDirectory(PropCacheDir);
            // The sealed download is named by fid, and OnPropFileDownloaded later finds this entry
            // by fid and state 1.
            net.Download(f.fid, Path.Combine(PropCacheDir, f.fid + ".sealed"), size);
        }

        /// <summary>The store says a prop file just became available — fetch it if
        /// anyone here is waiting for it.</summary>
        void OnPropFileAvailable(string fid)
        {
            // Only entries still in state 0 are started; ones already downloading, ready or
            // unusable are left alone.
            foreach (var f in remoteFiles.Values.Where(x => x.fid == fid && x.state == 0))
                FetchProp(f);
        }

        /// <summary>Unseals and checks a prop file off the main thread; whoever is
        /// waiting for it gets the file only if the hash is what was promised.</summary>
        bool OnPropFileDownloaded(string fid, string sealedPath)
        {
            // A linear scan; prop files are few.
            var f = remoteFiles.Values.FirstOrDefault(x => x.fid == fid && x.state == 1);
            // Returning false hands the download to the avatar path in Update, which unseals it
            // for any member using that fid.
            if (f == null) return false;
            // A null path is how a failed download is reported.
            if (sealedPath == null) { Unusable(f, "download failed"); return true; }
            StartCoroutine(UnsealProp(f, sealedPath));
            return true;
        }

        IEnumerator UnsealProp(RemoteFile f, string sealedPath)
        {
            f.state = 2;
            var crypto = net.Crypto;
            // Copied into locals so the background task doesn't read f or net, which the main
            // thread may change meanwhile.
            string outPath = f.path, sha = f.sha;
            var t = Task.Run(() =>
            {
                try
                {
                    using (var i = File.OpenRead(sealedPath))
                    using (var o = File.Create(outPath + ".part"))
                        if (!crypto.OpenFile(i, o)) return "damaged";
                    // The plaintext must hash to the sha the partner named; otherwise it is
                    // discarded before it ever gets its final name.
                    if (Sha256(outPath + ".part") != sha) return "doesn't match";
                    // The temporary name keeps the real extension at the end: for an outPath of
                    // x.ext, the file is checked as x.ext.check.ext.
                    string checkPath = outPath + ".check" + System.IO.Path.GetExtension(outPath);
                    File.Move(outPath + ".part", checkPath);
                    // Checked here too, not only before upload: no message can
                    // smuggle an unsafe file in under an allowed extension.
                    try { PropSecurity.Check(checkPath); }
                    catch (Exception ex) { File.Delete(checkPath); return ex.Message; }
                    // Only a file that passed both the hash and PropSecurity.Check reaches the
                    // cache path that RemoteFile.path names.
                    File.Move(checkPath, outPath);
                    return null;
                }
                catch (Exception e) { return e.Message; }
                finally
                {
                    // Runs on every outcome. Deleting the .part after a successful Move finds
                    // nothing, and any failures here are ignored.
                    try { File.Delete(sealedPath); File.Delete(outPath + ".part"); } catch { }
                }
            });
            while (!t.IsCompleted) yield return null;
            // If the session ended, or ClearProps dropped this entry while the task ran, the
            // result is abandoned.
            if (net == null || !remoteFiles.ContainsValue(f)) yield break;
            // The task catches everything itself, so Result is either a failure message or null,
            // and reading it doesn't throw.
            if (t.Result != null) { Unusable(f, t.Result); yield break; }
            f.state = 3;
            // Marked untrusted: a partner's file is never uploaded from here, and
            // is forgotten when the session ends.
            f.item = new PropManager.LibItem
            {
                name = "partner prop", file = Path.GetFileName(f.path), path = f.path,
                kind = PropSecurity.KindFor(f.ext), untrusted = true,
            };
            // Snapshot: answering a waiter can register more waiters while this
            // runs.
            var waiting = f.waiting.ToList();
            f.waiting.Clear();
            foreach (var w in waiting) w(f.item);
        }

        /// <summary>
        /// Waiters are dropped without being called, and later RequestFile calls return at once on
        /// state 4, so the file is never retried in this session.
        /// </summary>
        void Unusable(RemoteFile f, string why)
        {
            f.state = 4;
            f.waiting.Clear();
            Debug.LogWarning("[Collab] a partner's prop file wasn't used: " + why);
        }

        /// <summary>This machine did something to the prop the partners have — pat
        /// it, throw at it, or drop things beside it — so tell them about it.</summary>
        void OnPropFired(PropManager.PropEvent ev)
        {
            // An event with no partners present is dropped rather than queued.
            if (state != State.InCollab || net == null || Members.Count == 0) return;
            string target = null;
            // No target, or our own rig, means the event is aimed at us, so partners see it on our
            // avatar.
            if (!ev.target || ev.target == props.LocalRig) target = net.MyId;
            else foreach (var m in Members.Values) if (m.rig == ev.target) target = m.id;
            if (target == null) return; // not a prop on anyone in the collab

            // The event id is the first 12 hex characters of a new Guid, which passes the
            // receiver's PropId pattern.
            var sb = new StringBuilder("{\"id\":\"").Append(Guid.NewGuid().ToString("N").Substring(0, 12)).Append('"');
            // Named events, not just "reacted": each machine decides what it plays,
            // and every file it names still has to pass the same checks as any
            // prop file.
            sb.Append(",\"kind\":\"").Append(ev.kind).Append("\",\"to\":\"").Append(target).Append('"');
            sb.Append(",\"count\":").Append(ev.count);
            // The five pat values go in a fixed order that OnEvent reads back by position:
            // seconds, size, height, squash, speed.
            sb.Append(",\"pat\":[").Append(F(ev.pat.seconds)).Append(',').Append(F(ev.pat.size)).Append(',')
              .Append(F(ev.pat.height)).Append(',').Append(F(ev.pat.squash)).Append(',').Append(F(ev.pat.speed)).Append(']');
            sb.Append(",\"items\":[");
            int n = 0, sent = 0;
            // What was pressed, poked or thrown travels with the event, so the
            // partners see *that* — not whatever they happen to have attached.
            foreach (var it in ev.items.Take(12))
            {
                // Passing true starts an upload if needed; a partner's untrusted file can only be
                // named once it is already stored.
                var sp = Share(it, true);
                if (sp == null) continue;
                if (n++ > 0) sb.Append(',');
                sb.Append("{\"sha\":\"").Append(sp.sha).Append("\",\"ext\":\"").Append(sp.ext).Append("\",\"size\":").Append(sp.size).Append('}');
                sent++;
            }
            if (sent == 0) return; // events are all about a file to react with
            // Framed like every other message, as the Event type byte followed by UTF-8 JSON;
            // receivers ignore events of 16384 bytes or more.
            var json = Encoding.UTF8.GetBytes(sb.Append("]}").ToString());
            var msg = new byte[1 + json.Length];
            msg[0] = PoseCodec.Event;
            Buffer.BlockCopy(json, 0, msg, 1, json.Length);
            net.Send(null, msg);
            // And once more shortly after, so one lost datagram isn't the whole
            // event — the peer drops exact duplicates of an event it has acted on.
            StartCoroutine(SendAgain(msg));
        }

        IEnumerator SendAgain(byte[] msg)
        {
            // Uses real time, so the resend isn't held up by a paused or slowed time scale.
            yield return new WaitForSecondsRealtime(0.3f);
            // net may be null by now if the session was left, in which case nothing is sent.
            net?.Send(null, msg);
        }

        void OnEvent(Member from, string json)
        {
            if (!props) return;
            if (!(Json.Parse(json) is Dictionary<string, object> d)) return;
            string evId = d.TryGetValue("id", out var e) ? e as string : null;
            string kind = d.TryGetValue("kind", out var k) ? k as string : null;
            string to = d.TryGetValue("to", out var t) ? t as string : null;
            // The sender's id is prefixed so two partners who pick the same event id don't
            // suppress each other's events.
            if (evId == null || !PropId.IsMatch(evId) || recentEvents.Contains(from.id + evId)) return;
            // Recorded before the remaining checks, so the resend of a rejected event is also
            // dropped at this point.
            recentEvents.Enqueue(from.id + evId);
            while (recentEvents.Count > 128) recentEvents.Dequeue();
            // Only the known kinds.
            if (kind != "headpat" && kind != "throw" && kind != "drop") return;
            if (to == null || !PeerId.IsMatch(to)) return;
            // A rate limit per partner: the id check above only drops duplicates.
            if (Time.unscaledTime - from.lastEvent < 0.4f) return;
            // Only events that got this far update the timestamp, so a duplicate resend 0.3 s
            // later doesn't count against the limit.
            from.lastEvent = Time.unscaledTime;

            // Aimed at us: only a headpat, and only if partners may pat. Aimed at
            // the sender: anything. Aimed at another partner: only a headpat.
            PropRig rig;
            if (to == net.MyId)
            {
                // partnersCanPat is a local setting; when it is off, pats aimed at us are ignored
                // entirely.
                if (kind != "headpat" || !props.Headpatting.partnersCanPat) return;
                rig = props.LocalRig;
            }
            else if (to == from.id) rig = from.rig;
            else rig = kind == "headpat" && Members.TryGetValue(to, out var o) ? o.rig : null;
            // A missing member, or a member whose avatar hasn't loaded yet, has no rig, so the
            // event is dropped.
            if (!rig) return;

            Debug.Log("[Collab] " + kind + " from " + from.name + " on "
                + (rig == props.LocalRig ? "us" : to == from.id ? "them" : "someone else"));
            // Each item must pass FileRef. The files are only fetched, hash-checked and built
            // later, in PlayEvent.
            var refs = new List<(string sha, string ext, long size)>();
            if (d.TryGetValue("items", out var iv) && iv is List<object> arr)
                foreach (var raw in arr.Take(12))
                    if (raw is Dictionary<string, object> it && FileRef(it, out var sha, out var ext, out var size))
                        refs.Add((sha, ext, size));
            if (refs.Count == 0) return;
            var pat = default(PatStyle);
            // The pat values are taken as sent when the array holds exactly five numbers; anything
            // else falls back to our own pat style.
            if (d.TryGetValue("pat", out var pv) && pv is List<object> pl && pl.Count == 5
                && pl.All(v => v is double))
                pat = new PatStyle { seconds = (float)(double)pl[0], size = (float)(double)pl[1],
                                     height = (float)(double)pl[2], squash = (float)(double)pl[3], speed = (float)(double)pl[4] };
            else pat = props.MyPatStyle;
            // Defaults to 6 when the count is missing or not a number.
            int count = d.TryGetValue("count", out var cv) && cv is double cd ? (int)cd : 6;
            StartCoroutine(PlayEvent(kind, rig, refs, count, pat));
        }

        /// <summary>Gets the files an event names and acts on them once they're
        /// here, waiting at most fifteen seconds. A pat goes ahead as soon as one
        /// file has arrived.</summary>
        IEnumerator PlayEvent(string kind, PropRig rig, List<(string sha, string ext, long size)> refs, int count, PatStyle pat)
        {
            // Callbacks add to this list in the order files become ready, which may differ from
            // the order of refs.
            var ready = new List<PropManager.LibItem>();
            foreach (var r in refs) RequestFile(r.sha, r.ext, r.size, item => ready.Add(item));
            // The 15-second limit is in real time, and leaving the session ends the wait early.
            float until = Time.unscaledTime + 15;
            while (Time.unscaledTime < until && net != null)
            {
                // Stops waiting once none of the named files is below state 3 (each is ready or
                // unusable), or, for a headpat, as soon as any one is ready.
                if (refs.Count(r => remoteFiles.TryGetValue(r.sha, out var f) && f.state < 3) == 0
                    || kind == "headpat" && ready.Count > 0) break;
                yield return null;
            }
            // The target may have gone while waiting, and with no file ready nothing plays.
            if (!rig || ready.Count == 0) yield break;
            if (kind == "headpat")
            {
                props.PlayHeadpat(rig, ready[0], pat);
                // A partner's pat file becomes the partner pat, unless one is set.
                if (ready[0].untrusted && props.PartnerPatItem == null) props.PartnerPatItem = ready[0];
            }
            else props.ThrowAt(rig, count, kind, ready);
        }

        /// <summary>
        /// Poses per second; LateUpdate schedules one send every 1/30 s.
        /// </summary>
        public const float PoseRate = 30;

        public Invite Invite { get; private set; }
        public CollabNet Net => net;
        public string Status { get; private set; } = "";

        /// <summary>
        /// Holds sealed downloads, unsealed avatars and the props subfolder; Bind and Leave delete
        /// it whole.
        /// </summary>
        static string CacheDir => Path.Combine(Product.CacheDir, "collab");

        /// <summary>
        /// Keyed by peer id. Entries are added on PeerJoin or on a first message, and removed on
        /// PeerLeave or Leave.
        /// </summary>
        public readonly Dictionary<string, Member> Members = new Dictionary<string, Member>();

        public string ServerUrl = "wss://collab-server.example/collab";
        public string DisplayName = "";
        /// <summary>
        /// -1 when no avatar upload is running; otherwise the progress reported by the upload
        /// callback.
        /// </summary>
        public float UploadProgress = -1;

        public State state;
        /// <summary>
        /// Set by Answer. When it is false, meta never carries a file id and UploadMine is never
        /// started.
        /// </summary>
        public bool SendAvatar;

        AvatarLoader loader;
        CollabNet net;

        /// <summary>Re-registers the local avatar for streaming, on every load of a
        /// new model, and tells the peer about it. Called on load, not in Update,
        /// so a collab is not continuously rebinding.</summary>
        public void Bind(AvatarLoader l)
        {
            loader = l;
            // Subscribes on every call, so calling Bind twice would rebind twice on each load.
            loader.Loaded += _ => BindLocal();
            if (loader.Current) BindLocal();
            // Start fresh: leftover copies from an earlier run would otherwise
            // accumulate on disk.
            try { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); } catch { }
        }

        HumanPoseHandler myHandler;
        HumanPose myPose;
        AvatarIndex myIndex;
        /// <summary>
        /// Sequence number for pose datagrams, incremented before each send, so the first one
        /// carries 1.
        /// </summary>
        uint seq;
        float nextPose, nextMeta, nextToggles;
        /// <summary>
        /// The scale carried by the last meta; Update compares the avatar's current scale with it
        /// to send early after a resize.
        /// </summary>
        float sentScale = 1;
        /// <summary>
        /// Store id of our avatar upload. It is set before the upload starts and cleared when the
        /// upload fails or the model changes.
        /// </summary>
        string myFileId;
        bool uploading;
        /// <summary>
        /// File ids the store has announced; both avatar and prop fetches wait for their id to
        /// appear here.
        /// </summary>
        readonly HashSet<string> filesInStore = new HashSet<string>();
        /// <summary>
        /// Sizes reported by the store, used as download limits and for progress.
        /// </summary>
        readonly Dictionary<string, long> storeSizes = new Dictionary<string, long>();
        /// <summary>
        /// Slots aren't reused until Leave resets this to 1, so a partner who leaves and rejoins
        /// takes the next slot.
        /// </summary>
        int nextSlot = 1;

        void BindLocal()
        {
            // The handler was built for the previous model's Animator, so it is disposed before
            // one is made for the new model.
            myHandler?.Dispose(); myHandler = null;
            myIndex = loader.Current ? loader.Current.GetComponent<AvatarIndex>() : null;
            if (loader.Animator)
            {
                myHandler = new HumanPoseHandler(loader.Animator.avatar, loader.Current.transform);
                myHandler.GetHumanPose(ref myPose);
            }
            // The old one is no longer on disk; an upload of it still running no longer holds up
            // this model's.
            myFileId = null; uploading = false;
            if (state == State.InCollab)
            {
                // Partners hear about a new model at once instead of waiting for the two-second
                // meta.
                SendMeta(null);
                if (SendAvatar) StartCoroutine(UploadMine());
            }
        }

        // ---- Public controls ---------------------------------------------

        public void StartNew() => Begin(Collab.Invite.Create());

        public bool Join(string code)
        {
            var inv = Collab.Invite.Parse(code);
            if (inv == null) { Status = "That isn't an invite code"; return false; }
            Begin(inv);
            return true;
        }

        Invite pendingInvite;

        void Begin(Invite inv)
        {
            // Leaving first ends any current session, so there is never more than one net at a
            // time.
            Leave();
            pendingInvite = inv;
            state = State.AskingToSend; // the app asks before this goes anywhere
            Status = "";
        }

        public void Answer(bool sendAvatar)
        {
            if (state != State.AskingToSend) return;
            SendAvatar = sendAvatar;
            Invite = pendingInvite;
            pendingInvite = null;
            Directory.CreateDirectory(CacheDir);
            // A new CollabNet is made for each session, and Leave disposes it.
            net = new CollabNet(ServerUrl, Invite);
            net.Start();
            // Stays Connecting until the network reports Joined in Update.
            state = State.Connecting;
            Status = "Connecting…";
        }

        public void Cancel()
        {
            // Only cancels while the question is pending; a running session is ended with Leave
            // instead.
            if (state != State.AskingToSend) return;
            state = State.Off;
            pendingInvite = null;
        }

        public void Leave()
        {
            // With net set to null, Update stops polling and the coroutines that check net stop
            // early.
            net?.Dispose(); net = null;
            foreach (var m in Members.Values) Remove(m);
            Members.Clear();
            filesInStore.Clear();
            storeSizes.Clear();
            ClearProps();
            myFileId = null; uploading = false;
            UploadProgress = -1;
            nextSlot = 1;
            if (state != State.Off) Debug.Log("[Collab] left");
            state = State.Off;
            Status = "";
            Invite = null;
            try { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); } catch { }
        }

        void Remove(Member m)
        {
            if (m.avatar) Destroy(m.avatar.gameObject);
            m.rig = null;
            // propsJson is cleared too, so the partner's next props message is applied in full
            // rather than skipped as unchanged.
            m.propObjects.Clear(); m.propsJson = null;
            // The handle goes back to AvatarFactory, which handed it out through Acquire in Load.
            AvatarFactory.Release(m.handle);
            m.avatar = null;
            m.handle = null;
        }

        void OnDestroy() => Leave();
        void OnApplicationQuit() => Leave();

        // ---- Network → main thread ---------------------------------------

        void Update()
        {
            if (net == null) return;
            // Drains every queued network event each frame, so all the handlers below run on the
            // main thread.
            while (net.Poll(out var ev))
            {
                switch (ev.kind)
                {
                    case CollabNet.Kind.Joined:
                        state = State.InCollab;
                        Status = "In the collab";
                        Debug.Log("[Collab] joined room " + Invite.RoomHex.Substring(0, 4) + "… public address "
                                  + (net.PublicEndpoint != null ? "found" : "unknown"));
                        // Meta goes first so partners get our name and sha, then the avatar upload
                        // if the user agreed, then prop registration.
                        SendMeta(null);
                        if (SendAvatar) StartCoroutine(UploadMine());
                        PrepareProps();
                        break;

                    case CollabNet.Kind.PeerJoin:
                        // One member per id, but a rejoin still gets our details
                        // again rather than leaving them silently frozen.
                        if (!Members.ContainsKey(ev.peer))
                        {
                            Members[ev.peer] = new Member { id = ev.peer, slot = nextSlot++ };
                            Debug.Log("[Collab] partner joined");
                        }
                        SendMeta(ev.peer);
                        break;

                    case CollabNet.Kind.PeerLeave:
                        if (Members.TryGetValue(ev.peer, out var m))
                        {
                            Remove(m);
                            Members.Remove(ev.peer);
                            Debug.Log("[Collab] partner left");
                        }
                        break;

                    case CollabNet.Kind.Message:
                        OnMessage(ev.peer, ev.data);
                        break;

                    case CollabNet.Kind.FileAvailable:
                        if (string.IsNullOrEmpty(ev.file)) break;
                        // Recorded even when no one wants it yet, so a later request for this id
                        // can start straight away.
                        filesInStore.Add(ev.file);
                        storeSizes[ev.file] = ev.size;
                        foreach (var member in Members.Values)
                            if (member.file == ev.file) Fetch(member);
                        OnPropFileAvailable(ev.file);
                        break;

                    case CollabNet.Kind.FileStored:
                        // Our own avatar finished storing. Meta can now carry its file id, which
                        // SendMeta leaves out while uploading.
                        if (ev.file == myFileId)
                        {
                            uploading = false;
                            UploadProgress = -1;
                            SendMeta(null); // now everyone can see it
                        }
                        else OnPropFileStored(ev.file);
                        break;

                    case CollabNet.Kind.FileDownloaded:
                        // Avatar files and prop files both arrive here; the prop
                        // side claims its own fid first.
                        if (OnPropFileDownloaded(ev.file, ev.text)) break;
                        // Otherwise it is an avatar file, and Unseal finds the members that named
                        // this fid.
                        StartCoroutine(Unseal(ev.file, ev.text));
                        break;

                    case CollabNet.Kind.Error:
                        Status = ev.text;
                        Debug.LogWarning("[Collab] " + ev.text);
                        break;

                    case CollabNet.Kind.Closed:
                        if (state != State.Off)
                        {
                            // Error stays until the user leaves or starts again, and Update keeps
                            // polling until Leave sets net to null.
                            state = State.Error;
                            if (string.IsNullOrEmpty(Status) || Status == "In the collab")
                                Status = "Disconnected from the collab server";
                        }
                        break;
                }
            }

            // Our details go out every two seconds, and sooner if our avatar's
            // height changed (resize slider).
            bool scaled = loader.Current && Mathf.Abs(loader.Current.transform.localScale.y - sentScale) > 0.005f
                          && Time.unscaledTime > nextMeta - 1.8f;
            // A resize may send early only once 0.2 s have passed since the last meta. Example:
            // with nextMeta at 12.0, a scaled send is allowed after 10.2.
            if (state == State.InCollab && (Time.unscaledTime > nextMeta || scaled))
            {
                nextMeta = Time.unscaledTime + 2f;
                SendMeta(null);
            }

            if (state == State.InCollab) UpdateProps();
        }

        // ---- Messages from a partner -------------------------------------

        void OnMessage(string peer, byte[] d)
        {
            if (d == null || d.Length == 0) return;
            if (!Members.TryGetValue(peer, out var m))
                // A message before PeerJoin shouldn't happen, but don't care if it does.
                Members[peer] = m = new Member { id = peer, slot = nextSlot++ };
            try
            {
                switch (d[0])
                {
                    case PoseCodec.Meta:
                        OnMeta(m, Encoding.UTF8.GetString(d, 1, d.Length - 1));
                        break;

                    case PoseCodec.Pose:
                        // A pose that fails to decode comes back null and is dropped, and so is a
                        // pose that arrives before the avatar exists.
                        var snap = PoseCodec.DecodePose(d);
                        if (snap != null && m.avatar) m.avatar.Push(snap);
                        break;

                    case PoseCodec.Toggles:
                        if (m.avatar) m.avatar.ApplyToggles(d);
                        break;

                    case PoseCodec.Props:
                        // Props JSON of 65536 bytes or more is ignored without being parsed.
                        if (d.Length < 65536) OnProps(m, Encoding.UTF8.GetString(d, 1, d.Length - 1));
                        break;

                    case PoseCodec.Event:
                        if (d.Length < 16384) OnEvent(m, Encoding.UTF8.GetString(d, 1, d.Length - 1));
                        break;
                }
            }
            catch (Exception e)
            {
                // A malformed message from a partner is ignored; it must not
                // break Update.
                Debug.LogWarning($"[Collab] bad message from a partner ({d[0]}): {e.Message}");
            }
        }

        void OnMeta(Member m, string json)
        {
            var v = Json.Parse(json);
            if (!(v is Dictionary<string, object> d)) return;
            string S(string k) => d.TryGetValue(k, out var x) ? x as string : null;
            // Both names pass through AvatarSecurity.SafeName: the display name falls back to
            // Partner and the avatar name to empty.
            m.name = AvatarSecurity.SafeName(S("name"), "Partner");
            m.avatarName = AvatarSecurity.SafeName(S("avatar"), "");
            var sha = S("sha") ?? "";
            var ext = S("ext") ?? "";
            var file = S("file") ?? "";
            // Convert.ToInt64 throws on a non-numeric string, and OnMessage's catch then drops the
            // rest of the message.
            long size = d.TryGetValue("size", out var sz) ? Convert.ToInt64(sz) : 0;
            // The scale applies whether or not there's an avatar to show.
            m.scale = d.TryGetValue("scale", out var scv) && scv is double sd && !double.IsNaN(sd)
                ? Mathf.Clamp((float)sd, 0.1f, 5f) : 1f;
            // Applied straight away to an avatar already shown; Load uses m.scale for one built
            // later.
            if (m.avatar) m.avatar.transform.localScale = Vector3.one * m.scale;

            // Only the two avatar types with a 64-character lowercase sha are accepted. Otherwise
            // the member is marked as having no avatar and an avatar already shown stays.
            if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$") || (ext != ".vtav" && ext != ".vsfavatar"))
            {
                m.status = "No avatar";
                return;
            }

            bool changed = sha != m.sha;
            m.sha = sha; m.ext = ext; m.size = size;
            // A malformed file id leaves the previous one in place.
            if (Regex.IsMatch(file, "^[0-9a-f]{32}$")) m.file = file;
            // A new sha drops the current avatar and its props at once, so an old model never
            // stands in for the new one.
            if (changed) { Remove(m); m.loading = false; m.progress = -1; }

            if (!m.avatar && !m.loading) TryLoad(m);
        }

        /// <summary>
        /// Named by sha plus ext, so partners with the same model share one cached copy.
        /// </summary>
        string CachedPath(Member m) => Path.Combine(CacheDir, m.sha + m.ext);

        void TryLoad(Member m)
        {
            // Same model we're wearing → reuse the file, no download.
            if (loader.CurrentSha == m.sha && loader.CurrentPath != null)
            {
                StartCoroutine(Load(m, loader.CurrentPath));
                return;
            }
            if (File.Exists(CachedPath(m)))
            {
                StartCoroutine(Load(m, CachedPath(m)));
                return;
            }
            if (string.IsNullOrEmpty(m.file))
            {
                m.status = "Waiting for their avatar (they haven't shared it)";
                return;
            }
            Fetch(m);
        }

        void Fetch(Member m)
        {
            // Needs a file id that the store has announced; FileAvailable calls this again once
            // the id arrives.
            if (m.loading || m.avatar || string.IsNullOrEmpty(m.file) || !filesInStore.Contains(m.file))
            {
                if (!m.avatar && !m.loading && !string.IsNullOrEmpty(m.file))
                    m.status = "Waiting for their avatar upload";
                return;
            }
            m.loading = true;
            m.status = "Downloading their avatar…";
            m.progress = 0;
            // When the store has reported no size, long.MaxValue is passed as the size.
            long size = storeSizes.TryGetValue(m.file, out var s) && s > 0 ? s : long.MaxValue;
            net.Download(m.file, Path.Combine(CacheDir, m.file + ".sealed"), size);
        }

        // ---- Their avatar ------------------------------------------------

        IEnumerator Unseal(string fid, string sealedPath)
        {
            // Every member who named this fid is served by the one download.
            var targets = Members.Values.Where(x => x.file == fid).ToList();
            if (targets.Count == 0) yield break;
            if (sealedPath == null)
            {
                // Everyone waiting on this file is told.
                foreach (var x in targets)
                {
                    x.loading = false;
                    x.status = "Their avatar download failed";
                }
                yield break;
            }
            // The check uses the first member's sha and cache path; the others are then loaded
            // from that same verified file.
            var m = targets[0];
            m.status = "Checking their avatar…";
            // Off the main thread: a model file can be hundreds of MB.
            string outPath = CachedPath(m);
            string sha = m.sha;
            var t = Task.Run(() =>
            {
                using (var i = File.OpenRead(sealedPath))
                using (var o = File.Create(outPath + ".part"))
                    if (!net.Crypto.OpenFile(i, o)) return false;
                File.Delete(sealedPath);
                // Only bytes that match the promised hash are kept.
                if (AvatarFactory.Sha256File(outPath + ".part") != sha)
                {
                    File.Delete(outPath + ".part");
                    return false;
                }
                // Moved into place only after the hash matched, so CachedPath holds verified bytes
                // that TryLoad can reuse later.
                File.Move(outPath + ".part", outPath);
                return true;
            });
            while (!t.IsCompleted) yield return null;
            // IsFaulted covers exceptions such as a read error, while a false result covers a file
            // that wouldn't open or didn't match.
            if (t.IsFaulted || !t.Result)
            {
                foreach (var x in targets)
                {
                    x.loading = false;
                    x.status = "Their avatar file was damaged or tampered with — not loaded";
                }
                yield break; // never load bytes that don't match the promised hash
            }
            // Every partner using this file gets their own avatar, with a handle
            // of its own.
            foreach (var x in targets) { x.loading = false; StartCoroutine(Load(x, outPath)); }
        }

        IEnumerator Load(Member m, string path)
        {
            // A load already running for this member wins; Unseal clears loading before starting
            // these loads.
            if (m.loading) yield break;
            m.loading = true;
            m.status = "Loading their avatar…";
            m.progress = -1;
            AvatarFactory.Handle h = null;
            string error = null;
            string sha = m.sha;
            // Waits for AvatarFactory, which reports either a handle or an error through the
            // callback.
            yield return AvatarFactory.Acquire(path, sha, (hh, e) => { h = hh; error = e; });
            // They switched avatars while this one loaded: the load of the new one shows theirs.
            if (m.sha != sha) { AvatarFactory.Release(h); yield break; }
            m.loading = false;
            if (h == null) { m.status = "Can't show their avatar: " + error; yield break; }

            // They left, or the session ended, while this was loading.
            if (!Members.ContainsKey(m.id) || net == null) { AvatarFactory.Release(h); yield break; }

            // Built under the avatar's own name when one was given, else the member's name; the
            // GameObject is then renamed for the scene.
            var go = AvatarFactory.Build(h, m.avatarName ?? m.name);
            go.name = "Collab: " + m.name;
            m.handle = h;
            m.avatar = go.AddComponent<RemoteAvatar>();
            m.avatar.placement = DefaultPlacement(m.slot);
            go.transform.localScale = Vector3.one * m.scale;
            m.avatar.Bind();
            // Whatever they have attached, in the order it was wanted.
            m.rig = props ? props.RigFor(AvatarFactory.HumanAnimator(go)) : null;
            ApplyMemberProps(m);
            m.status = "Here";
            Debug.Log("[Collab] showing " + m.name + "'s avatar");
        }

        /// <summary>Alternating sides, a little further out with each pair of
        /// slots, so two avatars never overlap.</summary>
        public static Vector3 DefaultPlacement(int slot)
        {
            // Odd slots go right and even slots left, 0.8 units further out for each pair: slot 1
            // gives x=0.8, slot 2 gives -0.8, slot 3 gives 1.6, slot 4 gives -1.6.
            return new Vector3((slot % 2 == 1 ? 1 : -1) * 0.8f * ((slot + 1) / 2), 0, 0);
        }

        IEnumerator UploadMine()
        {
            // Runs at most once per model: an upload in progress or an id already set means
            // there's nothing to do, and without a path or sha there is no file to send.
            if (uploading || myFileId != null || loader.CurrentPath == null || loader.CurrentSha == null
                || net == null)
                yield break;
            uploading = true;
            UploadProgress = 0;
            // The 32-byte key is the avatar file's sha as bytes, just as Share uses HexToBytes for
            // props.
            byte[] key = Enumerable.Range(0, 32)
                .Select(i => Convert.ToByte(loader.CurrentSha.Substring(i * 2, 2), 16)).ToArray();
            string fid = net.Crypto.FileId(key);

            if (filesInStore.Contains(fid)) // already there — upload nothing
            {
                myFileId = fid;
                uploading = false;
                UploadProgress = -1;
                SendMeta(null);
                yield break;
            }

            myFileId = fid; // before the first byte: a late joiner can wait on it
            // Progress arrives through UploadProgress, and completion is announced later by the
            // FileStored event, which clears uploading.
            var t = net.Upload(loader.CurrentPath, key, p => UploadProgress = p);
            while (!t.IsCompleted) yield return null;
            // A failure of an earlier model's upload leaves the current one alone.
            if (t.IsFaulted && myFileId == fid)
            {
                uploading = false;
                UploadProgress = -1;
                myFileId = null; // a failed upload must not be referenced
                Status = "Sending your avatar failed";
            }
        }

        // ---- Sending -----------------------------------------------------

        void SendMeta(string to)
        {
            if (net == null) return;
            var sb = new StringBuilder("{\"v\":1");
            // A non-blank display name wins; otherwise the loaded avatar's name is used, or
            // Partner.
            sb.Append(",\"name\":").Append(Json.Write(string.IsNullOrWhiteSpace(DisplayName)
                ? (loader.Info ? loader.Info.avatarName : "Partner") : DisplayName));
            // Without a loaded file, meta carries only the name, and the receiver marks this side
            // as having no avatar.
            if (loader.CurrentSha != null && loader.CurrentPath != null)
            {
                sb.Append(",\"sha\":\"").Append(loader.CurrentSha).Append('"');
                sb.Append(",\"ext\":\"").Append(System.IO.Path.GetExtension(loader.CurrentPath).ToLowerInvariant()).Append('"');
                sb.Append(",\"avatar\":").Append(Json.Write(loader.Info ? loader.Info.avatarName ?? "" : ""));
                // The file id is offered only after the user agreed to send and the upload has
                // finished, so partners never fetch a file that isn't stored yet.
                if (SendAvatar && myFileId != null && !uploading)
                    sb.Append(",\"file\":\"").Append(myFileId).Append('"');
                // Recorded here so the resize check in Update compares against the scale partners
                // last heard.
                sentScale = loader.Current ? loader.Current.transform.localScale.y : 1;
                sb.Append(",\"scale\":").Append(sentScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            sb.Append('}');
            var json = Encoding.UTF8.GetBytes(sb.ToString());
            var msg = new byte[1 + json.Length];
            msg[0] = PoseCodec.Meta;
            Buffer.BlockCopy(json, 0, msg, 1, json.Length);
            // A null target sends to every partner, as all the other sends do; PeerJoin passes the
            // new peer's id instead.
            net.Send(to, msg);
        }

        void LateUpdate()
        {
            if (state != State.InCollab || net == null || Members.Count == 0 || myHandler == null || !loader.Current) return;

            // Read the pose once, send it to whoever is there. At most one send a
            // frame, and after a stall the schedule moves up to real time instead
            // of bursting datagrams to catch up.
            float now = Time.unscaledTime;
            if (now >= nextPose)
            {
                // Example at 30 Hz: with nextPose 5.0 and now 5.1 after a stall, max(5.033, 5.083)
                // gives 5.083. Sending then resumes at the normal rate instead of catching up in a
                // burst.
                nextPose = Mathf.Max(nextPose + 1f / PoseRate, now - 0.5f / PoseRate);
                myHandler.GetHumanPose(ref myPose);
                net.Send(null, PoseCodec.EncodePose(++seq, ref myPose, myIndex));
            }
            if (now >= nextToggles && myIndex)
            {
                // Toggles go out every half second whether or not they changed, and only when
                // there is an AvatarIndex.
                nextToggles = now + 0.5f;
                net.Send(null, PoseCodec.EncodeToggles(myIndex));
            }
        }

        /// <summary>
        /// Per-partner state; status and progress describe how far their avatar load has got.
        /// </summary>
        public class Member
        {
            /// <summary>
            /// sha, ext and file come from the partner's meta, and file is the store id their
            /// avatar was uploaded under.
            /// </summary>
            public string id, avatarName, sha, ext, file;
            public long size;
            public RemoteAvatar avatar;
            public AvatarFactory.Handle handle;
            public int slot;
            /// <summary>
            /// True while a download, unseal or AvatarFactory load is under way; it stops another
            /// from starting.
            /// </summary>
            public bool loading;
            public PropRig rig;
            /// <summary>
            /// The last props JSON applied, compared against each new message so repeats are
            /// skipped.
            /// </summary>
            public string propsJson;
            public string name = "…";
            public float scale = 1;
            public string status = "Waiting for their details";
            public float progress = -1;
            /// <summary>
            /// Keyed by prop id: what the partner's last props message asked for.
            /// </summary>
            public readonly Dictionary<string, RemotePlaced> wantedProps = new Dictionary<string, RemotePlaced>();
            /// <summary>
            /// Keyed by prop id: the sha an object was built for and the object itself, which is
            /// null while it is still building.
            /// </summary>
            public readonly Dictionary<string, (string, GameObject)> propObjects = new Dictionary<string, (string, GameObject)>();
            /// <summary>
            /// Starts far in the past so a first event is never rate limited.
            /// </summary>
            public float lastEvent = -999;

            /// <summary>How far their avatar download has got, 0..1, or -1 when
            /// there's nothing to show.</summary>
            public float DownloadProgress(CollabSession s)
            {
                // -1 unless a download is running for a file whose size the store reported.
                if (!loading || s.net == null || string.IsNullOrEmpty(file)
                    || !s.storeSizes.TryGetValue(file, out var total) || total <= 0) return -1;
                long done = s.net.Downloaded(file);
                // A negative count from Downloaded also gives -1. Example: 30 MB done of 120 MB
                // gives 0.25.
                return done >= 0 ? Mathf.Clamp01((float)done / total) : -1;
            }
        }

        /// <summary>
        /// Begin moves Off to AskingToSend, Answer moves it to Connecting, and Joined moves it to
        /// InCollab. A closed connection moves it to Error, and Leave or Cancel return it to Off.
        /// </summary>
        public enum State
        {
            Off,
            AskingToSend,
            Connecting,
            InCollab,
            Error,
        }
    }
}
