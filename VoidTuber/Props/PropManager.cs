using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;
using GLTFast;

namespace VTuber.Props
{
    /// <summary>
    /// Everything to do with things a model holds or throws: loading picture /
    /// GIF / glTF / bundle props, putting them in hands, on the head or around
    /// the room, launching a whole bunch at an avatar, and headpats.
    ///
    /// The Head and Hands are parented to real rig bones; Scene places hang
    /// under a scene root.
    /// </summary>
    public class PropManager : MonoBehaviour
    {
        public static readonly string[] ModelExt = { ".glb", ".gltf", ".vtprop" };
        public static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };
        public static readonly string[] GifExt = { ".gif" };
        /// <summary>A prop in Unity's AssetBundle format.</summary>
        public const string BundleExt = ".vtprop";

        [Serializable]
        public class Placed
        {
            /// <summary>
            /// Eight hex characters from a new GUID act as the key into instances.
            /// </summary>
            public string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string name = "";
            public string file = "";
            public string place = "Head";      // Head / LeftHand / RightHand / Scene
            public string avatar = "";         // "" = any model
            public Vector3 position;           // offset from the bone (or world, for Scene)
            public Vector3 rotation;
            public float scale = 1f;
            public bool faceCamera;
            public bool visible = true;
        }
        [Serializable]
        public class ThrowSettings
        {
            public List<string> items = new List<string>();   // file names; empty = everything in the library
            public int count = 6;
            public float speed = 7f;
            public float size = 0.22f;
            public float gravity = 1f;
            public float lifetime = 6f;
            public float hitStrength = 1f;       // how hard a hit knocks the head around
            public string impactSound = "";      // played through SoundBank when something hits
            public string spawnSound = "";       // played for each one that flies
            public float impactVolume = 0.8f;
        }
        [Serializable]
        private class SaveFile
        {
            public List<Placed> props = new List<Placed>();
            public ThrowSettings throwing = new ThrowSettings();
            public HeadpatSettings headpat = new HeadpatSettings();
        }

        /// <summary>The library folder, scanned: file name, kind ("model"/"image"/"gif").</summary>
        public readonly List<LibItem> Library = new List<LibItem>();
        public class LibItem
        {
            public string name;
            public string file;       // the file name (the key everyone knows)
            public string path;       // full path on this machine
            public string kind;       // "model" (glb/gltf/vtprop) / "image" / "gif"
            public bool untrusted;    // fetched off a peer — checked first, bundles are refused
        }

        /// <summary>The headpatting settings, edited and saved — GIF, length, size, height, the bounce.</summary>
        public HeadpatSettings Headpatting => save.headpat;

        /// <summary>A GIF the partner sent to this PC — the last choice when there's no own one.</summary>
        public LibItem PartnerPatItem;
        /// <summary>Everything that can pat: the library's pictures and GIFs.</summary>
        public IEnumerable<LibItem> PatItems => Library.Where(l => l.kind != "model");
        /// <summary>A picture or GIF by name or file; none given → the default pick.</summary>
        public LibItem PatItem(string nameOrFile = null)
        {
            // An explicit name must match; it never falls back to the default pick.
            if (!string.IsNullOrEmpty(nameOrFile))
                return Library.Find(l => l.kind != "model" && (l.file == nameOrFile || string.Equals(l.name, nameOrFile, StringComparison.OrdinalIgnoreCase)));
            // your pick → a GIF called pet → any GIF → the one the partner sent
            var pick = Library.Find(l => l.file == save.headpat.item && l.kind != "model");
            if (pick == null) pick = Library.Find(l => l.kind == "gif" && l.name.IndexOf("pet", StringComparison.OrdinalIgnoreCase) >= 0);
            if (pick == null) pick = Library.Find(l => l.kind == "gif");
            // The partner's GIF is only used while its file still exists on disk.
            if (pick == null && PartnerPatItem != null && File.Exists(PartnerPatItem.path)) pick = PartnerPatItem;
            return pick;
        }
        /// <summary>What each one of YOUR headpats looks like, from the saved settings.</summary>
        public PatStyle MyPatStyle => new PatStyle
        {
            seconds = save.headpat.seconds, size = save.headpat.size, height = save.headpat.height, squash = save.headpat.squash, speed = save.headpat.speed,
        }.Clamped();

        /// <summary>A pat: one of your own GIFs on a head (default: the local rig). True if it started; LastError says why not.</summary>
        /// <param name="seconds">A length for this pat, clamped 0.3..15; 0 or less uses the configured one.</param>
        public bool Headpat(PropRig target = null, string item = null, float seconds = -1f)
        {
            var it = PatItem(item);
            if (it == null) { LastError = string.IsNullOrEmpty(item) ? "No headpat GIF — put one in the props folder" : "No picture or GIF called \"" + item + "\""; return false; }
            // Unity's null check covers a destroyed rig as well as a missing one.
            target = target ? target : LocalRig;
            if (!target) { LastError = "Load an avatar first"; return false; }
            var style = MyPatStyle;
            // Only a positive length overrides the configured one. It is clamped to 0.3..15
            // seconds.
            if (seconds > 0) style.seconds = Mathf.Clamp(seconds, 0.3f, 15f);
            Fired?.Invoke(new PropEvent { kind = "headpat", items = new List<LibItem> { it }, target = target, pat = style });
            PlayHeadpat(target, it, style);
            return true;
        }
        public void PlayHeadpat(PropRig rig, LibItem item, PatStyle style)
        {
            if (!rig || !rig.head || item == null) return;
            style = style.Clamped();
            // patting again on the same head adds time, not a second hand
            if (rig.pat && rig.pat.item == item.path) { rig.pat.Extend(style.seconds); return; }
            StartCoroutine(PatRoutine(rig, item, style));
        }

        IEnumerator PatRoutine(PropRig rig, LibItem item, PatStyle style)
        {
            var task = Template(item);
            while (!task.IsCompleted) yield return null;
            // The rig or its head can vanish while the template loads, and a failed load gives
            // null, so the pat is dropped in either case.
            if (!task.Result || !rig || !rig.head) yield break;     // the avatar changed while it loaded
            // Only one hand per head. A new GIF replaces the running one.
            if (rig.pat) Destroy(rig.pat.gameObject);           // one pat at a time, last one wins
            var go = Instantiate(task.Result, sceneRoot);
            go.name = "Headpat";
            go.SetActive(true);
            go.AddComponent<HeadpatHand>().Begin(rig, item.path, style);
        }

        public class PropEvent
        {
            public string kind;            // "throw" / "drop" / "headpat"
            public List<LibItem> items;
            public int count;
            public PatStyle pat;
            public PropRig target;
        }

        public event Action<PropEvent> Fired;

        /// <summary>Is this one of our prop bundles rather than an ordinary glb?</summary>
        public static bool IsBundle(string path) => path != null && path.EndsWith(BundleExt, StringComparison.OrdinalIgnoreCase);

        

        public List<Placed> Props => save.props;
        public ThrowSettings Throwing => save.throwing;
        /// <summary>The active model's rig — the hands for picked-up things.</summary>
        public PropRig LocalRig { get; private set; }
        public string LastError { get; private set; }
        public int Flying => flying.Count;

        static string SaveFilePath => Path.Combine(Product.ConfigDir, "props.json");

        void Awake()
        {
            templateRoot = new GameObject("PropTemplates").transform;
            templateRoot.SetParent(transform, false);
            templateRoot.gameObject.SetActive(false);
            sceneRoot = new GameObject("SceneProps").transform;
            sceneRoot.SetParent(transform, false);
            try
            {
                // A missing file keeps the default save. A broken one is replaced by a fresh save,
                // and the null sections are filled in below.
                if (File.Exists(SaveFilePath))
                    save = JsonUtility.FromJson<SaveFile>(File.ReadAllText(SaveFilePath)) ?? new SaveFile();
            }
            catch { save = new SaveFile(); }
            if (save.throwing == null) save.throwing = new ThrowSettings();
            if (save.headpat == null) save.headpat = new HeadpatSettings();
            // Launch computes its arcs from Physics.gravity, so it is pinned here to a known value
            // that the throw math depends on.
            Physics.gravity = new Vector3(0, -9.81f, 0);
        }

        public void Save()
        {
            try { Directory.CreateDirectory(Product.ConfigDir); File.WriteAllText(SaveFilePath, JsonUtility.ToJson(save, true)); }
            catch (Exception e) { Debug.LogWarning("[Props] " + e.Message); }
        }

        public void Rescan()
        {
            Library.Clear();
            try
            {
                Directory.CreateDirectory(folder);
                // Files are sorted so the library order stays the same between scans.
                foreach (var f in Directory.GetFiles(folder).OrderBy(f => f))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    var kind = ModelExt.Contains(ext) ? "model" : ImageExt.Contains(ext) ? "image" : GifExt.Contains(ext) ? "gif" : null;
                    if (kind != null)
                        Library.Add(new LibItem { name = Path.GetFileNameWithoutExtension(f), file = Path.GetFileName(f), path = f, kind = kind });
                }
            }
            catch (Exception e) { LastError = e.Message; }
        }

        /// <summary>Bind this PC's active model rig for Scene/LeftHand/... targeting and restore placements.</summary>
        public void BindAvatar(Animator anim, string name)
        {
            avatarName = name ?? "";
            // The old rig is destroyed before a new one is made. A non-humanoid model gets no rig
            // at all.
            if (LocalRig) Destroy(LocalRig);
            LocalRig = anim && anim.isHuman ? PropRig.Create(this, anim, false) : null;
            // The floor is made once and kept across avatar changes.
            if (!floor)
            {
                floor = new GameObject("PropFloor");
                floor.transform.SetParent(transform, false);
                var box = floor.AddComponent<BoxCollider>();
                box.size = new Vector3(40, 0.2f, 40);
                box.center = new Vector3(0, -0.1f, 0);
            }
            RebuildAll();
        }

        /// <summary>A listener's own rig for ONE peer's model — props target that model's bones. The caller parents it and makes it remote.</summary>
        public PropRig RigFor(Animator anim) => anim && anim.isHuman ? PropRig.Create(this, anim, true) : null;

        public Placed Add(LibItem item, string place)
        {
            // Scene placements are stored with no avatar, so they show for every model.
            var p = new Placed { name = item.name, file = item.file, place = place, avatar = /* Scene is for everyone */ place == "Scene" ? "" : avatarName };
            if (place == "Scene") p.position = new Vector3(0.4f, 1.0f, 0.3f);
            else if (place == "Head") p.position = new Vector3(0, 0.18f, 0);
            // Pictures start at 0.3 scale, models at 1.
            p.scale = item.kind == "model" ? 1f : 0.3f;
            p.faceCamera = place == "Scene" && item.kind != "model";
            save.props.Add(p); Save(); Rebuild(p);
            return p;
        }

        public void Remove(Placed p)
        {
            save.props.Remove(p);
            if (instances.TryGetValue(p.id, out var go) && go) Destroy(go);
            instances.Remove(p.id);
            Save();
        }

        /// <summary>Does this placement belong to the avatar that's here?</summary>
        public bool AppliesToCurrentAvatar(Placed p) => p.place == "Scene" || string.IsNullOrEmpty(p.avatar) || p.avatar == avatarName;

        public void RebuildAll()
        {
            foreach (var go in instances.Values) if (go) Destroy(go);
            instances.Clear();
            foreach (var p in save.props) Rebuild(p);
        }

        /// <summary>(Re)load one placement's object and attach it to the right bone.</summary>
        public async void Rebuild(Placed p)
        {
            // Any older instance is destroyed first, so rebuilding the same id never leaves two
            // copies.
            if (instances.TryGetValue(p.id, out var old) && old) Destroy(old);
            instances.Remove(p.id);
            if (!AppliesToCurrentAvatar(p)) return;
            var item = Library.Find(l => l.file == p.file);
            if (item == null) { LastError = "\"" + p.file + "\" isn't in the props folder"; return; }
            var tpl = await Template(item);
            // Every await lets things change. Quitting, or the placement being removed while it
            // loaded, must not leave an orphan object behind.
            if (!tpl || !this || !save.props.Contains(p)) return;   // avatar changed / prop deleted while it loaded
            var go = Instantiate(tpl);
            go.name = "Prop " + p.name;
            // Another Rebuild of this placement may have finished during the await: only one stays.
            if (instances.TryGetValue(p.id, out old) && old) Destroy(old);
            instances[p.id] = go;
            Apply(p);
        }

        public void Apply(Placed p)
        {
            if (instances.TryGetValue(p.id, out var go) && go)
                Attach(go, p, LocalRig);
        }

        /// <summary>Place an object for one rig's model: a Head/Hand placement follows that rig's bones, a Scene one stays in the room.</summary>
        public void Attach(GameObject go, Placed p, PropRig rig)
        {
            var parent = sceneRoot;
            // If the rig lacks that bone, the prop falls back to the scene root.
            if (p.place != "Scene" && rig) parent = rig.Bone(p.place) ?? sceneRoot;
            // A head or hand placement with no rig has nowhere to go, so it is hidden rather than
            // left in the room.
            if (parent == sceneRoot && p.place != "Scene" && rig == null) { go.SetActive(false); return; }
            if (go.transform.parent != parent) go.transform.SetParent(parent, false);
            // bone children inherit the model's scale — compensate, and undo the bone's rest rotation
            // so Pos/Rot mean the same for any model
            var modelScale = parent == sceneRoot ? 1f : Mathf.Max(0.0001f, parent.lossyScale.x) / Mathf.Max(0.0001f, Mathf.Abs(rig.anim.transform.lossyScale.x));
            // The rest rotation is undone so the saved position and rotation mean the same thing
            // on any model, whatever way its bone points at rest.
            var lean = parent != sceneRoot && rig.restRot.TryGetValue(parent, out var r) ? r : Quaternion.identity;
            // X is negated so a saved offset keeps the same side of the avatar when placed on a
            // bone.
            var offset = new Vector3(-p.position.x, p.position.y, p.position.z);
            go.transform.localPosition = Quaternion.Inverse(lean) * offset / modelScale;
            go.transform.localRotation = Quaternion.Inverse(lean) * Quaternion.Euler(p.rotation);
            go.transform.localScale = Vector3.one * p.scale / modelScale;
            go.SetActive(p.visible);
            var bill = go.GetComponent<Billboard>();
            if (p.faceCamera && !bill) go.AddComponent<Billboard>();
            if (!p.faceCamera && bill) Destroy(bill);
        }

        public int SetVisible(string name, string mode)
        {
            int n = 0;
            foreach (var p in save.props.Where(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)))
            { p.visible = mode == "toggle" ? !p.visible : mode != "hide"; Apply(p); n++; }
            // The settings are only written when some prop matched.
            if (n > 0) Save();
            return n;
        }

        /// <summary>A fresh instance of a library item's loaded model (the caller parents and owns it).</summary>
        public async Task<GameObject> Instance(LibItem item)
        {
            var tpl = await Template(item);
            if (!tpl || !this) return null;
            var go = Instantiate(tpl, sceneRoot);
            go.name = "Prop " + item.name;
            return go;
        }

        /// <summary>Loads once per file; every shown prop copies the template.</summary>
        readonly Dictionary<string, Task<GameObject>> templates = new Dictionary<string, Task<GameObject>>();
        readonly Dictionary<string, GltfImport> imports = new Dictionary<string, GltfImport>();   // kept alive while the file's template is in use
        readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();  // our own prop bundles, unloaded when forgotten

        Task<GameObject> Template(LibItem item)
        {
            // The load task itself is cached, so callers asking while a load is still running
            // share that one load instead of starting another.
            if (templates.TryGetValue(item.path, out var t)) return t;
            // The task is stored before it finishes, so a second request for the same path during
            // loading gets this same task. A load that failed before its first await has already
            // left the cache, and isn't stored, so the file is tried again next time.
            t = LoadTemplate(item);
            if (!t.IsCompleted || t.Result) templates[item.path] = t;
            return t;
        }

        async Task<GameObject> LoadTemplate(LibItem item)
        {
            GameObject root = null;
            try
            {
                if (item.untrusted)
                {
                    // a file from a peer is checked before it's parsed
                    var path = item.path; await Task.Run(() => PropSecurity.Check(path));
                }
                root = new GameObject(item.name);
                root.transform.SetParent(templateRoot, false);
                if (item.kind == "model" && IsBundle(item.path))
                {
                    // our own format: a Unity bundle — never taken from a peer
                    if (item.untrusted) throw new Exception("Unity props aren't accepted from partners");
                    await LoadBundle(item.path, root.transform);
                }
                else if (item.kind == "model")
                {
                    var gltf = new GltfImport();
                    imports[item.path] = gltf;
                    if (!await gltf.Load(item.path)) throw new Exception("couldn't read the model");
                    if (!await gltf.InstantiateMainSceneAsync(root.transform)) throw new Exception("couldn't build the model");
                }
                else
                {
                    var tex = item.kind == "gif" ? null : LoadImage(item.path);
                    GifDecoder.Gif gif = null;
                    if (item.kind == "gif")
                        gif = GifDecoder.Decode(File.ReadAllBytes(item.path), 300);
                    // Exactly one of gif or tex is set, depending on the kind.
                    int pw = gif?.width ?? tex.width, ph = gif?.height ?? tex.height;
                    var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    Destroy(quad.GetComponent<Collider>());
                    quad.transform.SetParent(root.transform, false);
                    // The longer side becomes 1 unit and the other keeps the aspect. Example:
                    // 400×200 gives a scale of (1, 0.5).
                    quad.transform.localScale = new Vector3((float)pw / Mathf.Max(pw, ph), (float)ph / Mathf.Max(pw, ph), 1f);
                    quad.transform.localRotation = Quaternion.Euler(0, 180, 0);   // show the picture frontwards
                    if (!pictureShader) pictureShader = Shader.Find("Sprites/Default");
                    var mat = new Material(pictureShader);
                    quad.GetComponent<MeshRenderer>().sharedMaterial = mat;
                    if (gif != null) quad.AddComponent<GifPlayer>().Init(gif, mat);
                    else mat.mainTexture = tex;
                }
                return root;
            }
            catch (Exception e)
            {
                LastError = item.file + ": " + e.Message;
                Debug.LogWarning("[Props] " + LastError);
                // The half-built object goes too, or each failed attempt leaves one behind.
                if (root) Destroy(root);
                // A failed load is taken out of the cache so a later request can try the file
                // again.
                templates.Remove(item.path);
                // The glTF import and the bundle are released on failure so a retry can load the
                // same file again cleanly.
                if (imports.TryGetValue(item.path, out var gl)) { imports.Remove(item.path); gl.Dispose(); }
                if (bundles.TryGetValue(item.path, out var b)) { bundles.Remove(item.path); if (b) b.Unload(true); }
                return null;
            }
        }

        /// <summary>Drop a prop file's loaded copy and template (the library refreshed and the file may have CHANGED, or it was taken off disk).</summary>
        public async void Forget(string path)
        {
            if (!templates.TryGetValue(path, out var t)) return;
            templates.Remove(path);
            // The load may still be running or may have failed, so a throw here is swallowed and
            // only a finished template is torn down.
            GameObject tpl = null; try { tpl = await t; } catch { }
            if (tpl)
            {
                foreach (var g in tpl.GetComponentsInChildren<GifPlayer>(true)) g.DestroyFrames();   // dispose the GIF's frame textures, not just the components
                foreach (var mr in tpl.GetComponentsInChildren<MeshRenderer>(true))                  // our picture frames made their own material + texture
                    if (mr.sharedMaterial && mr.sharedMaterial.shader == pictureShader)
                    {
                        if (mr.sharedMaterial.mainTexture) Destroy(mr.sharedMaterial.mainTexture);
                        Destroy(mr.sharedMaterial);
                    }
                Destroy(tpl);
            }
            if (imports.TryGetValue(path, out var gl)) { imports.Remove(path); gl.Dispose(); }
            if (bundles.TryGetValue(path, out var b)) { bundles.Remove(path); if (b) b.Unload(true); }
        }

        /// <summary>The app's Refresh: rescan the props folder, re-read every file still there, rebuild what's placed.</summary>
        public void Reload()
        {
            Rescan();
            // The keys are copied because Forget removes its entry before its first await, which
            // would otherwise change the dictionary during the loop. Paths no longer in the
            // library are left untouched.
            foreach (var path in templates.Keys.ToList())       // only the files still there
                if (Library.Exists(l => l.path == path)) Forget(path);
            RebuildAll();
        }

        /// <summary>Load one of our prop bundles into the (inactive) template, sanitized, with unsupported shaders replaced.</summary>
        async Task LoadBundle(string path, Transform parent)
        {
            // the same file check as avatars
            var error = VTuber.Avatar.AvatarSecurity.CheckFile(path, out var bundleOffset);
            if (error != null) throw new Exception(error);
            // The bundle is read starting at the offset the file check returned, not from the
            // start of the file.
            var req = AssetBundle.LoadFromFileAsync(path, 0, bundleOffset);
            while (!req.isDone) await Task.Yield();
            var bundle = req.assetBundle;
            if (!bundle) throw new Exception("not a valid prop file (made for another Unity version, or already loaded under another name?)");
            bundles[path] = bundle;
            var ar = bundle.LoadAssetAsync<GameObject>("vtprop");
            while (!ar.isDone) await Task.Yield();
            var tpl = ar.asset as GameObject;
            if (!tpl)                                                  // no "vtprop" asset: take the biggest root object
            {
                var all = bundle.LoadAllAssetsAsync<GameObject>();
                while (!all.isDone) await Task.Yield();
                // With no asset named vtprop, the root object with the most transforms in its
                // hierarchy is taken as the prop.
                tpl = all.allAssets.OfType<GameObject>().Where(x => x.transform.parent == null).OrderByDescending(x => x.GetComponentsInChildren<Transform>(true).Length).FirstOrDefault();
            }
            if (!tpl) throw new Exception("the file has no prop in it");
            // built under the inactive template, so nothing inside wakes up before it's sanitized
            if (!parent || parent.gameObject.activeInHierarchy) throw new Exception("internal: props must load under an inactive parent");
            var go = Instantiate(tpl, parent);
            go.name = VTuber.Avatar.AvatarSecurity.SafeName(tpl.name, "Prop");
            var report = VTuber.Avatar.AvatarSecurity.Sanitize(go);                 // strip what a prop file mustn't carry
            if (report.removed > 0 || report.clamped > 0) Debug.Log($"[Props] {Path.GetFileName(path)} security: {report}");
            int swapped = VTuber.Avatar.VsfAvatarConverter.ReplaceUnsupportedShaders(go, false);
            if (swapped > 0) Debug.Log($"[Props] {swapped} material(s) had shaders that can't run here: using VTuber/Toon");
        }

        /// <summary>A picture file as a clamped texture with mipmaps.</summary>
        static Texture2D LoadImage(string path)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!tex.LoadImage(File.ReadAllBytes(path))) throw new Exception("couldn't read the picture");
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        IEnumerable<LibItem> Throwables()
        {
            // An empty item list means the whole library is thrown, models and pictures alike.
            IEnumerable<LibItem> pool = save.throwing.items.Count > 0
                ? Library.Where(l => save.throwing.items.Contains(l.file))
                : (IEnumerable<LibItem>)Library;
            return pool.ToList();
        }

        // ---- throwing ----

        static Shader pictureShader;  // our picture/GIF look

        /// <param name="count">-1 = the configured count.</param>
        /// <param name="mode">"throw" or "drop".</param>
        /// <param name="only">A file (or name) to throw instead of the configured pool — the GUI's per-prop buttons.</param>
        public void Throw(int count = -1, string mode = "throw", string only = null)
        {
            var pool = Throwables().ToList();
            // A name or file given here replaces the pool entirely, even one outside the
            // configured items.
            if (!string.IsNullOrEmpty(only)) pool = Library.Where(l => string.Equals(l.name, only, StringComparison.OrdinalIgnoreCase) || l.file == only).ToList();
            if (pool.Count == 0) { LastError = "No props to throw — add pictures or models to the props folder"; return; }
            // Zero or negative uses the saved count. The result always falls in 1..100.
            count = Mathf.Clamp(count > 0 ? count : save.throwing.count, 1, 100);
            var picks = Enumerable.Range(0, count).Select(_ => pool[UnityEngine.Random.Range(0, pool.Count)]).ToList();
            Debug.Log($"[Props] {mode} {count} from {pool.Count} prop(s)");
            // The event lists each distinct item once. count carries how many fly.
            Fired?.Invoke(new PropEvent { kind = mode, items = picks.Distinct().ToList(), count = count, target = LocalRig });
            StartCoroutine(ThrowRoutine(picks, mode, LocalRig));
        }

        /// <summary>Throw at one rig with an explicit file pool — what a peer's packet asked for. Never relayed again.</summary>
        public void ThrowAt(PropRig rig, int count, string mode, List<LibItem> pool)
        {
            if (pool == null || pool.Count == 0 || !rig) return;          // nothing to throw, or nobody to throw at
            // Counts from a peer are held to 1..30, below the local limit of 100.
            count = Mathf.Clamp(count, 1, 30);
            StartCoroutine(ThrowRoutine(Enumerable.Range(0, count).Select(_ => pool[UnityEngine.Random.Range(0, pool.Count)]).ToList(), mode, rig));
        }

        IEnumerator ThrowRoutine(List<LibItem> picks, string mode, PropRig rig)
        {
            var t = save.throwing;
            // A shower started with no rig keeps going toward the room centre. Only one that had a
            // rig stops when that rig is destroyed.
            bool hadRig = rig;                                  // props for an avatar that's gone are dropped
            foreach (var item in picks)
            {
                var task = Template(item);
                while (!task.IsCompleted) yield return null;
                if (hadRig && !rig) break;                      // avatar changed mid-shower
                // A pick whose load failed is skipped, but its spawn sound and delay still run.
                if (task.Result) Launch(task.Result, mode, rig);
                if (!string.IsNullOrEmpty(t.spawnSound))
                    VTuber.App.AppController.Instance?.sounds?.Play(t.spawnSound, rig && rig.remote ? 0.35f : 0.6f);
                yield return new WaitForSeconds(mode == "drop" ? 0.08f : 0.18f);
            }
        }

        void Launch(GameObject tpl, string mode, PropRig rig)
        {
            var t = save.throwing;
            // the target: the rig's head, else above the rig, else the middle of the room
            var head = rig ? rig.head : null;
            // Targeting falls back from the head, to 1.4 m above the rig, to a point 1.4 m up in
            // the middle of the room.
            var at = head ? head.position + Vector3.up * 0.05f : rig ? rig.transform.position + Vector3.up * 1.4f : new Vector3(0, 1.4f, 0);
            var cam = VTuber.App.AppController.Instance ? VTuber.App.AppController.Instance.cam : Camera.main;
            var go = Instantiate(tpl, sceneRoot);
            go.SetActive(true);
            go.name = "Thrown " + tpl.name;
            // scale to a sensible size; fit a collider so Unity's hit detection (CCD) works later
            var b = Bounds(go);
            // The prop is scaled so its bounds diagonal equals the size setting. Example: a 1.1 m
            // diagonal with size 0.22 gives a factor of 0.2. The 0.01 floor guards against empty
            // bounds.
            float scale = t.size / Mathf.Max(0.01f, b.size.magnitude);
            go.transform.localScale *= scale;
            b = Bounds(go);
            var col = go.AddComponent<BoxCollider>();
            // The collider is fitted after scaling, so its box matches the shrunk renderers in
            // local space.
            col.center = go.transform.InverseTransformPoint(b.center);
            col.size = go.transform.InverseTransformVector(b.size);
            // A flat picture gets a depth of at least 30% of its width, so continuous collision
            // still catches it.
            col.size = new Vector3(Mathf.Abs(col.size.x), Mathf.Abs(col.size.y), Mathf.Max(Mathf.Abs(col.size.z), col.size.x * 0.3f));  // sheet-thin pictures still report a real thickness
            var body = go.AddComponent<Rigidbody>();
            body.mass = 0.2f; body.drag = 0.05f; body.angularDrag = 0.2f;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Built-in gravity is off because ExtraGravity applies it scaled by the throw setting.
            // Turning both on would double-count it.
            body.useGravity = false;
            go.AddComponent<ExtraGravity>().scale = t.gravity;
            go.AddComponent<ThrownProp>().manager = this;

            if (mode == "drop")
            {
                // Drops appear 0.8 to 1.4 m above the target, within ±0.5 m sideways and ±0.3 m in
                // depth, already falling slowly.
                go.transform.position = at + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0.8f, 1.4f), UnityEngine.Random.Range(-0.3f, 0.3f));
                body.velocity = Vector3.down * 0.5f;
            }
            else
            {
                // start out to one side of the camera's view; arrive at the target
                var side = cam ? cam.transform.right : Vector3.right;
                var toward = cam ? cam.transform.forward : Vector3.back;
                float s = UnityEngine.Random.value < 0.5f ? -1 : 1;
                // Throws start 1.2 to 1.8 m to a random side of the camera view and a little
                // toward the camera, so they cross the screen.
                var start = at + side * s * UnityEngine.Random.Range(1.2f, 1.8f) - toward * UnityEngine.Random.Range(0.2f, 0.8f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.4f);
                go.transform.position = start;
                float speed = Mathf.Max(1f, t.speed);
                var toTarget = at - start;
                // Ballistic arc that still lands where a straight throw would (the projectile moves the target by gravity * 0.5 * t^2, so aim up by that much)
                float dt = toTarget.magnitude / speed;
                // This uses the same scaled gravity that ExtraGravity applies to the body, so the
                // arc computed here matches the one it flies.
                var g = Physics.gravity * t.gravity;
                // The aim point is straight-line distance over speed, corrected for gravity.
                // Subtracting 0.5·g·dt lifts the launch so the drop along the arc cancels out.
                // Example: 3.5 m at speed 7 gives dt = 0.5 s, and with g = (0, -9.81, 0) and
                // gravity scale 1 about 2.45 m/s is added upward.
                body.velocity = toTarget / dt - 0.5f * g * dt;
            }
            go.transform.rotation = UnityEngine.Random.rotation;
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
            flying.Add(go);
            StartCoroutine(Expire(go, t.lifetime));
        }

        IEnumerator Expire(GameObject go, float after)
        {
            // Lifetimes under half a second are raised to 0.5 s.
            yield return new WaitForSeconds(Mathf.Max(0.5f, after));
            if (!go) yield break;
            // shrink away rather than popping
            var start = go.transform.localScale;
            // The prop shrinks to nothing over about 0.35 s. The loop also stops if the object is
            // destroyed first.
            for (float k = 0; k < 1 && go; k += Time.deltaTime / 0.35f)
            { go.transform.localScale = start * (1 - k); yield return null; }
            flying.Remove(go);
            if (go) Destroy(go);
        }

        public void ClearThrown()
        {
            foreach (var go in flying) if (go) Destroy(go);
            flying.Clear();
        }

        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // With no renderers, a 0.1 m box at the object's position stands in, so scaling and
            // the collider still work.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.1f);
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        /// <summary>Called by a thrown prop's collision.</summary>
        internal void OnPropHit(Collision c, HeadHitbox head)
        {
            float speed = c.relativeVelocity.magnitude;
            // Grazes slower than 0.8 m/s do nothing.
            if (speed < 0.8f) return;
            var t = save.throwing;
            // a hit on a head shakes it, harder the faster it came
            var hr = head && head.rig ? head.rig.reaction : null;
            // Hit strength rises with speed up to 8 m/s. Example: 4 m/s with hitStrength 1 gives
            // 0.5.
            if (hr) hr.Hit(c.relativeVelocity, Mathf.Clamp01(speed / 8f) * t.hitStrength);
            // Misses only make a sound above 2.5 m/s. Volume grows up to 6 m/s and is halved off
            // the head. Example: a 3 m/s miss at volume 0.8 gives 0.8 × 0.5 × 0.5 = 0.2.
            if (!string.IsNullOrEmpty(t.impactSound) && (head || speed > 2.5f))
                VTuber.App.AppController.Instance?.sounds?.Play(t.impactSound, t.impactVolume * Mathf.Clamp01(speed / 6f) * (head ? 1f : 0.5f));
        }

        /// <summary>The props library folder.</summary>
        public string folder;
        Transform templateRoot;
        Transform sceneRoot;
        GameObject floor;

        string avatarName = "";

        SaveFile save = new SaveFile();
        readonly Dictionary<string, GameObject> instances = new Dictionary<string, GameObject>();
        readonly List<GameObject> flying = new List<GameObject>();
    }
}
