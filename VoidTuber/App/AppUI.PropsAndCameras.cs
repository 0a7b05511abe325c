/*
 * Draws the immediate-mode panels for a graph node's property fields, the props window (placed
 * props, thrown props, headpats) and the scene window's camera tab, including virtual webcam setup
 * on non-Windows systems. On every GUI pass each widget is drawn from the current value, and the
 * result is written back only when it differs from that value. Prop edits are applied to the live
 * object and set propsDirty, so that PropsWindow saves once no control is being dragged. Camera
 * output, size and name changes call app.RestartOutputs and save settings right away. Virtual
 * webcam device lists and the driver check are cached so they are not re-read on every pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VTuber.Audio;
using VTuber.Graph;
using VTuber.Native;
using VTuber.Output;
using VTuber.Props;

namespace VTuber.App
{
    public partial class AppUI : MonoBehaviour
    {
        /// <summary>A camera's output bits (CameraDef.outputs, PipeWireOutput.kinds).</summary>
        enum CameraOutputs { ObsCamera = CameraDef.OutWebcamStyle, Obs = CameraDef.OutMain, Virtual = CameraDef.OutVirtualWebcam }
        /// <summary>
        /// Converts the enum to int so it can be masked against CameraDef.outputs. For example,
        /// Bits(Obs) | Bits(ObsCamera) tests whether either OBS output is on.
        /// </summary>
        static int Bits(CameraOutputs o) => (int)o;

        /// <summary>
        /// Draws one editor widget for property p of node n, chosen by p.kind. The label is drawn
        /// first, the hint after, and then a 4-unit gap.
        /// </summary>
        void PropField(GraphData g, NodeData n, PropDef p)
        {
            // Properties are stored as strings; newValue starts equal to value, and the node is
            // written and its graph marked dirty only when a branch changes newValue.
            var value = n.Get(p.key, p.def);
            string newValue = value;
            // Toggle rows draw their own label through ToggleRow, so the separate label is skipped
            // for them.
            if (p.kind != PropKind.Toggle)
            {
                GUILayout.Label(p.label, propLabel);
            }

            switch (p.kind)
            {
                case PropKind.Toggle:
                    // Only the exact string "true" counts as on, so "false", "True" or any other
                    // default reads as off.
                    bool on = value == "true";
                    if (ToggleRow(p.label, on) != on)
                    {
                        // The new value is the flip of the stored state, written as a lowercase
                        // "true" or "false" string.
                        newValue = on ? "false" : "true";
                    }

                    break;
                case PropKind.Multiline:
                    newValue = GUILayout.TextArea(value, field, GUILayout.MinHeight(54));
                    break;
                case PropKind.Key:
                    GUILayout.BeginHorizontal();
                    newValue = TextField(value, "e.g. ctrl+F1");
                    // Capture state is one string made of the node id followed by the property
                    // key, so only one key field across all nodes can be recording at a time.
                    bool capturing = capturingKey == n.id + p.key;
                    if (Button(capturing ? "Press a key…" : "Record", capturing, 100))
                    {
                        // Clicking the button again while recording cancels the capture without
                        // changing the value.
                        capturingKey = capturing ? null : n.id + p.key;
                    }

                    GUILayout.EndHorizontal();
                    var e = Event.current;
                    // Presses of a modifier key alone are ignored and capture continues, so the
                    // user can hold ctrl, shift or alt and then press the real key.
                    if (capturing && e.type == EventType.KeyDown && e.keyCode != KeyCode.None &&
                        e.keyCode != KeyCode.LeftControl && e.keyCode != KeyCode.RightControl &&
                        e.keyCode != KeyCode.LeftShift && e.keyCode != KeyCode.RightShift &&
                        e.keyCode != KeyCode.LeftAlt && e.keyCode != KeyCode.RightAlt)
                    {
                        // Strips "Alpha" so that number-row keys store as digits. For example,
                        // ctrl and shift held with Alpha1 gives "ctrl+shift+1", and the modifiers
                        // always come in the order ctrl, shift, alt.
                        var k = e.keyCode.ToString().Replace("Alpha", "");
                        newValue = (e.control ? "ctrl+" : "") + (e.shift ? "shift+" : "") + (e.alt ? "alt+" : "") + k;
                        capturingKey = null;
                        // Consumes the key event so that other controls drawn later in this pass
                        // do not also react to it.
                        e.Use();
                    }

                    break;
                case PropKind.Choice:
                    // The options provider may be missing or may return null, and both cases give
                    // an empty list.
                    var opts = p.options?.Invoke()?.ToList() ?? new List<string>();
                    if (p.strict)
                    {
                        // Column count comes from the longest option: 1 column for an empty list,
                        // 2 when any option is longer than 9 characters, and 3 otherwise. "Just
                        // Chatting" (13 characters) gives 2 columns.
                        int cols = opts.Count == 0 ? 1 : (opts.Max(o => o.Length) > 9 ? 2 : 3);
                        // Strict choices can only be picked from the chips. A negative index means
                        // no chip was clicked on this pass.
                        int pickIx = ChipGrid(opts, i => opts[i] == value, cols);
                        if (pickIx >= 0)
                        {
                            newValue = opts[pickIx];
                        }
                    }
                    else
                    {
                        GUILayout.BeginHorizontal();
                        newValue = TextField(value, "Type or pick…");
                        // Only one free-text dropdown is open at a time, identified by node id
                        // plus key. A choiceOpenFor of -1 means none is open.
                        bool listOpen = choiceOpenFor == n.id && choiceOpenKey == p.key;
                        if (opts.Count > 0)
                        {
                            if (Button(listOpen ? "▴" : "▾", false, RowH))
                            {
                                // The key is set on both open and close, but it only matters while
                                // the id matches.
                                choiceOpenFor = listOpen ? -1 : n.id;
                                choiceOpenKey = p.key;
                            }
                        }

                        GUILayout.EndHorizontal();
                        if (listOpen)
                        {
                            int shown = 0;
                            foreach (var opt in opts)
                            {
                                // While the typed text is non-empty and is not itself an option,
                                // only options that contain it (ignoring case) are listed. Typing
                                // "jus" narrows the list to "Just Chatting", while an exact match
                                // or empty text lists everything.
                                if (value.Length > 0 && !opts.Contains(value) &&
                                    opt.IndexOf(value, StringComparison.OrdinalIgnoreCase) < 0)
                                {
                                    continue;
                                }

                                if (ListRow(opt, opt == value))
                                {
                                    newValue = opt;
                                    choiceOpenFor = -1;
                                }

                                // The list stops after 40 rows and asks the user to type more to
                                // narrow it.
                                if (++shown >= 40)
                                {
                                    Hint("Type to narrow the list.");
                                    break;
                                }
                            }
                        }
                        else if (opts.Count == 0 && p.options != null)
                        {
                            // This hint appears only when a provider exists but returned nothing.
                            // The text depends on the key, and any other key gets an empty hint.
                            Hint(p.key == "reward"
                                ? "Connect Twitch to pick from your rewards, or type the reward title."
                                : p.key == "scene"
                                    ? "Connect OBS to pick a scene, or type its name."
                                    : "");
                        }
                    }

                    break;
                default:
                    newValue = TextField(value, "");
                    break;
            }

            if (!string.IsNullOrEmpty(p.hint))
            {
                Hint(p.hint);
            }

            Gap(4);
            // The node is written only on a real change. MarkDirty flags the owning graph so the
            // change is kept.
            if (newValue != value)
            {
                n.Set(p.key, newValue);
                app.graphs.MarkDirty(g);
            }
        }

        // ---------------- Props ----------------

        void PropsWindow()
        {
            // Draws the tab chosen in the strip, then handles the deferred save and shows
            // PropManager's last error beneath every tab.
            var pm = app.props;
            int tab = Tabs("props", "Placed", "Throw & drop", "Headpat");

            if (tab == 0)
            {
                PlacedTab(pm);
            }
            else if (tab == 1)
            {
                ThrowTab(pm);
            }
            else
            {
                HeadpatTab(pm);
            }

            // Save sliders once the drag settles, not every frame.
            if (propsDirty && GUIUtility.hotControl == 0)
            {
                // The flag is cleared before saving, so one settled drag produces exactly one Save
                // call.
                propsDirty = false;
                pm.Save();
            }

            // LastError is shown under whichever tab is open, not only the tab whose action
            // failed.
            if (!string.IsNullOrEmpty(pm.LastError))
            {
                Gap(6);
                Status(Tone.Warn, pm.LastError);
            }
        }

        /// <summary>
        /// Lists the props placed for the current avatar, lets the user select one or start adding
        /// one, and manages the props folder.
        /// </summary>
        void PlacedTab(PropManager pm)
        {
            // Only props for which pm.AppliesToCurrentAvatar is true are listed and counted.
            var here = pm.Props.Where(pm.AppliesToCurrentAvatar).ToList();
            Section($"Placed ({here.Count})");
            if (here.Count == 0)
            {
                Hint("Nothing placed yet. Add a hat, a held item, a sign or something for the scene below.");
            }

            foreach (var p in here)
            {
                // Scene props read "scene". Others use the lowercased label of the matching
                // PropPlaces entry, falling back to the raw place key when that label is null.
                var where = p.place == "Scene"
                    ? "scene"
                    : PropPlaces.FirstOrDefault(x => x.key == p.place).label?.ToLowerInvariant() ?? p.place;
                if (ListRow(p.name, p == selProp, (p.visible ? "" : "hidden · ") + where))
                {
                    // Clicking the selected row deselects it, and any selection cancels an add in
                    // progress.
                    selProp = p == selProp ? null : p;
                    addingProp = null;
                }
            }

            Gap(4);
            // Adding starts with the first library item picked and clears the selection so the add
            // panel takes over.
            if (addingProp == null && Button("Add a prop", selProp == null))
            {
                addingProp = pm.Library.FirstOrDefault();
                selProp = null;
                // With an empty library addingProp stays null, so only the toast appears and no
                // panel opens.
                if (addingProp == null)
                {
                    Toast("The props folder is empty");
                }
            }

            // The add panel takes precedence over the editor. The Contains check stops the editor
            // from opening for a selected prop that is no longer in pm.Props.
            if (addingProp != null)
            {
                AddPropPanel(pm);
            }
            else if (selProp != null && pm.Props.Contains(selProp))
            {
                PropEditor(pm, selProp);
            }

            Section($"Props folder ({pm.Library.Count})");
            Hint("3D models (.glb / .gltf, or .vtprop from the Unity Prop Exporter), pictures (.png / .jpg) and animated GIFs.");
            if (Button(FilePicker.Open ? "Choosing a file…" : "Add a prop file…"))
            {
                // Passes the accepted extensions and the props folder, with pm.Reload as the
                // callback.
                AddFiles("prop", ".vtprop .glb .gltf .png .jpg .jpeg .gif", pm.folder, pm.Reload);
            }

            // ButtonRow returns the index of the clicked button. Any other value leaves both cases
            // untouched.
            switch (ButtonRow("Open folder", "Rescan"))
            {
                case 0:
                    OpenFolder(pm.folder);
                    break;
                case 1:
                    pm.Reload();
                    break;
            }
        }

        /// <summary>
        /// Lists the library so one item can be picked, then places it on the avatar or in the
        /// scene.
        /// </summary>
        void AddPropPanel(PropManager pm)
        {
            Section("Pick a prop");
            foreach (var item in pm.Library)
            {
                // Model files are labelled "Unity prop" when PropManager.IsBundle says so and "3D
                // model" otherwise. Kind "gif" shows as GIF, and every other kind as a picture.
                string kind = item.kind == "model"
                    ? (PropManager.IsBundle(item.file) ? "Unity prop" : "3D model")
                    : item.kind == "gif"
                        ? "GIF"
                        : "picture";
                if (ListRow(item.name, item == addingProp, kind))
                {
                    addingProp = item;
                }
            }

            Gap(4);
            // Both placement buttons add the picked item, select the new prop so the editor opens,
            // and close the panel. Cancel only closes the panel.
            switch (ButtonRow("On the avatar", "In the scene", "Cancel"))
            {
                case 0:
                    selProp = pm.Add(addingProp, "Head");
                    addingProp = null;
                    break;
                case 1:
                    selProp = pm.Add(addingProp, "Scene");
                    addingProp = null;
                    break;
                case 2:
                    addingProp = null;
                    break;
            }

            Hint("Props on the avatar start on the head; pick another body part afterwards.");
        }

        /// <summary>
        /// Edits one placed prop. Each visual change is pushed to the live object through pm.Apply
        /// and sets propsDirty, so saving happens later in PropsWindow.
        /// </summary>
        void PropEditor(PropManager pm, PropManager.Placed p)
        {
            Section("Selected prop");
            // Renaming does not call Apply; it is only marked for saving.
            string name = TextField(p.name, "Name (redeems use it)");
            if (name != p.name)
            {
                p.name = name;
                propsDirty = true;
            }

            bool vis = ToggleRow("Visible", p.visible);
            if (vis != p.visible)
            {
                p.visible = vis;
                pm.Apply(p);
                propsDirty = true;
            }

            GUILayout.Label("Attached to", propLabel);
            // cur is -1 when the stored place is not in PropPlaces. Then no chip is highlighted
            // and any pick counts as a change.
            int cur = Array.FindIndex(PropPlaces, x => x.key == p.place);
            int pick = ChipGrid(PropPlaces.Select(x => x.label).ToList(), i => i == cur, 3);
            if (pick >= 0 && pick != cur)
            {
                p.place = PropPlaces[pick].key;
                // Scene props keep an empty avatar. Body-part props bind to the loaded avatar's
                // file name without its extension, so "/models/Mio.vrm" gives "Mio", or "" when no
                // path is loaded.
                p.avatar = p.place == "Scene" ? "" : Path.GetFileNameWithoutExtension(app.loader.CurrentPath ?? "");
                // Moving a prop resets its offset: a fixed spot for the scene, or the attachment
                // point itself for body parts.
                p.position = p.place == "Scene" ? new Vector3(0.4f, 1.0f, 0.3f) : Vector3.zero;
                pm.Apply(p);
                propsDirty = true;
            }

            // Slider range is ±3 m in the scene and ±0.6 m on the body. The scene's vertical range
            // is 0–3 m instead, so scene props cannot go below the floor.
            float reach = p.place == "Scene" ? 3.0f : 0.6f;
            GUILayout.Label("Position", propLabel);
            var pos = p.position;
            pos.x = Slider("Left / right", pos.x, -reach, reach, "{0:0.00} m");
            pos.y = Slider("Up / down", pos.y, p.place == "Scene" ? 0 : -reach, p.place == "Scene" ? 3.0f : reach, "{0:0.00} m");
            pos.z = Slider("Back / front", pos.z, -reach, reach, "{0:0.00} m");
            GUILayout.Label("Rotation", propLabel);
            var rot = p.rotation;
            rot.x = Slider("Tilt forward", rot.x, -180, 180, "{0:0}°");
            rot.y = Slider("Turn", rot.y, -180, 180, "{0:0}°");
            rot.z = Slider("Tilt sideways", rot.z, -180, 180, "{0:0}°");
            float scale = Slider("Size", p.scale, 0.02f, 3.0f, "{0:0.00}×");

            // The face-camera toggle is shown only for library entries that are not models
            // (pictures and GIFs). Otherwise, or when the file is no longer in the library, the
            // stored value is kept.
            var entry = pm.Library.Find(x => x.file == p.file);
            bool face = p.faceCamera;
            if (entry != null && entry.kind != "model")
            {
                face = ToggleRow("Always face the camera", p.faceCamera);
            }

            // Scale uses Mathf.Approximately, and Unity's Vector3 == is itself tolerance-based, so
            // tiny float noise does not mark the prop dirty.
            if (pos != p.position || rot != p.rotation || !Mathf.Approximately(scale, p.scale) ||
                face != p.faceCamera)
            {
                p.position = pos;
                p.rotation = rot;
                p.scale = scale;
                p.faceCamera = face;
                pm.Apply(p);
                propsDirty = true;
            }

            Gap(4);
            switch (ButtonRow("Duplicate", "Remove"))
            {
                case 0:
                    // A JSON round trip gives an independent copy of every field JsonUtility
                    // serializes.
                    var copy = JsonUtility.FromJson<PropManager.Placed>(JsonUtility.ToJson(p));
                    // The "N" format is 32 hex digits without hyphens, and the first 8 become the
                    // copy's id.
                    copy.id = Guid.NewGuid().ToString("N")[..8];
                    copy.name = p.name + " copy";
                    // The copy is shifted 10 cm along x so it does not sit exactly on the
                    // original.
                    copy.position += new Vector3(0.10f, 0, 0);
                    pm.Props.Add(copy);
                    // A duplicate is built and saved at once instead of waiting on propsDirty, and
                    // it becomes the selection.
                    pm.Rebuild(copy);
                    pm.Save();
                    selProp = copy;
                    break;
                case 1:
                    pm.Remove(p);
                    selProp = null;
                    break;
            }
        }

        /// <summary>
        /// Edits the shared throw settings object in place. Every change sets propsDirty, so
        /// PropsWindow saves it later.
        /// </summary>
        void ThrowTab(PropManager pm)
        {
            var t = pm.Throwing;

            Gap(4);
            // While objects are in flight, the third button shows how many, such as "Clear (3)".
            switch (ButtonRow("Throw now", "Drop now",
                pm.Flying > 0 ? $"Clear ({pm.Flying})" : "Clear"))
            {
                case 0:
                    pm.Throw(-1, "throw");
                    break;
                case 1:
                    pm.Throw(-1, "drop");
                    break;
                case 2:
                    pm.ClearThrown();
                    break;
            }

            Hint("Redeems can do this too: Redeems ▸ Props ▸ Throw props / Drop props.");

            Section("What to throw");
            if (pm.Library.Count == 0)
            {
                Hint("Add pictures, GIFs or models to the props folder (Placed tab) first.");
            }
            else
            {
                // Chips are highlighted by whether each library file is in t.items, and clicking
                // one toggles that file's membership.
                int hit = ChipGrid(pm.Library.Select(l => l.name).ToList(),
                    i => t.items.Contains(pm.Library[i].file), 2);
                if (hit >= 0)
                {
                    var f = pm.Library[hit].file;
                    // Remove returns false when the file was absent, so the same click either
                    // removes or adds it.
                    if (!t.items.Remove(f))
                    {
                        t.items.Add(f);
                    }

                    propsDirty = true;
                }

                // An empty pick list is a valid state that means every folder prop can be thrown.
                Hint(t.items.Count == 0
                    ? "Nothing picked: every prop in the folder can be thrown."
                    : $"{t.items.Count} picked.");
            }

            Section("How");
            // The slider returns a float and the count is rounded, so 7.6 becomes 8, within 1–30.
            int count = Mathf.RoundToInt(Slider("How many", t.count, 1, 30, "{0:0}"));
            float speed = Slider("Speed", t.speed, 2, 15, "{0:0.0} m/s");
            float size = Slider("Size", t.size, 0.05f, 0.6f, "{0:0.00} m");
            float gravity = Slider("Gravity", t.gravity, 0, 2, "{0:0.0}×");
            float stay = Slider("Stay for", t.lifetime, 1, 20, "{0:0} s");
            float hitStrength = Slider("Head reaction", t.hitStrength, 0, 2, "{0:0%}");
            // Exact float comparison works here because a slider returns the same value unless it
            // is moved.
            if (count != t.count || speed != t.speed || size != t.size || gravity != t.gravity ||
                stay != t.lifetime || hitStrength != t.hitStrength)
            {
                t.count = count;
                t.speed = speed;
                t.size = size;
                t.gravity = gravity;
                t.lifetime = stay;
                t.hitStrength = hitStrength;
                propsDirty = true;
            }

            Section("Sounds");
            // SoundPick writes through the ref and sets propsDirty itself, so no comparison is
            // needed here.
            SoundPick("Hit sound", ref t.impactSound);
            float volume = Slider("Hit volume", t.impactVolume, 0, 1, "{0:0%}");
            if (volume != t.impactVolume)
            {
                t.impactVolume = volume;
                propsDirty = true;
            }

            SoundPick("Throw sound", ref t.spawnSound);

            Hint("Sounds come from your soundboard (Sounds window).");
        }

        /// <summary>
        /// Edits the headpat settings in place, marking them dirty for the deferred save, and
        /// offers a manual trigger.
        /// </summary>
        void HeadpatTab(PropManager pm)
        {
            var h = pm.Headpatting;
            Gap(4);
            if (Button("Headpat now", true))
            {
                // Headpat returns false on failure, and LastError then holds the message for the
                // toast.
                if (!pm.Headpat())
                {
                    Toast(pm.LastError);
                }
            }

            Hint("Redeems can do this too: Redeems ▸ Props ▸ Headpat. In a collab, the Collab window has a headpat button for each person.");

            Section("Hand");
            var items = pm.PatItems.ToList();
            if (items.Count == 0)
            {
                Hint("Put a petting-hand GIF (or a picture) in the props folder (Placed tab).");
            }
            else
            {
                // The current hand comes from pm.PatItem() and is highlighted by matching it
                // against the PatItems list.
                var cur = pm.PatItem();
                int pick = ChipGrid(items.Select(l => l.name).ToList(), i => items[i] == cur, 2);
                if (pick >= 0)
                {
                    h.item = items[pick].file;
                    propsDirty = true;
                }
            }

            Section("How");
            float secs = Slider("How long", h.seconds, 0.5f, 15, "{0:0.0} s");
            float size = Slider("Hand size", h.size, 0.3f, 2.5f, "{0:0.00}×");
            // The format forces a sign on non-zero values, so 0.1 shows "+0.10 m", -0.05 shows
            // "-0.05 m" and zero shows "0 m".
            float lift = Slider("Height", h.height, -0.2f, 0.3f, "{0:+0.00;-0.00;0} m");
            float squash = Slider("Squish", h.squash, 0, 0.4f, "{0:0%}");
            float speed = Slider("Speed", h.speed, 0.25f, 2f, "{0:0.00}×");
            if (secs != h.seconds || size != h.size || lift != h.height || squash != h.squash ||
                speed != h.speed)
            {
                h.seconds = secs;
                h.size = size;
                h.height = lift;
                h.squash = squash;
                h.speed = speed;
                propsDirty = true;
            }

            bool partners = ToggleRow("Collab partners can headpat me", h.partnersCanPat);
            if (partners != h.partnersCanPat)
            {
                h.partnersCanPat = partners;
                propsDirty = true;
            }
        }

        /// <summary>
        /// Lets the user pick a soundboard sound by name, with "None" at index 0 mapping to an
        /// empty string.
        /// </summary>
        void SoundPick(string label, ref string value)
        {
            GUILayout.Label(label, propLabel);
            var names = new List<string> { "None" }.Concat(app.sounds.Sounds.Select(s => s.name)).ToList();
            // A stored name no longer in the soundboard gives IndexOf -1, which is clamped to 0.
            // "None" is highlighted, but the value is only cleared if the user picks something.
            int cur = string.IsNullOrEmpty(value) ? 0 : Mathf.Max(0, names.IndexOf(value));
            // Pretty changes only the chip text. The names list keeps the raw names that are
            // stored.
            int pick = ChipGrid(names.Select(Pretty).ToList(), i => i == cur, 3);
            if (pick >= 0 && pick != cur)
            {
                value = pick == 0 ? "" : names[pick];
                propsDirty = true;
                if (pick > 0)
                {
                    // Choosing a real sound also plays it at volume 0.6 as a preview.
                    app.sounds.Play(value, 0.6f);
                }
            }
        }

        // Scene

        void SceneWindow()
        {
            // After whichever tab is drawn, app.ApplyLook runs on every pass of this window,
            // whether or not anything changed.
            var s = app.settings;
            int tab = Tabs("scene", "Cameras", "Background", "Light");

            if (tab == 0)
            {
                CamerasTab(s);
            }
            else if (tab == 1)
            {
                BackgroundTab(s);
            }
            else
            {
                LightTab(s);
            }

            app.ApplyLook();
        }

        /// <summary>
        /// Lists the camera rigs, adds cameras and edits the selected one. Index 0 is the main
        /// camera and cannot be removed.
        /// </summary>
        void CamerasTab(Settings s)
        {
            Section("Your cameras");
            for (int i = 0; i < app.rigs.Count; i++)
            {
                var row = app.rigs[i];
                // Selecting another camera also clears any pending remove confirmation.
                if (ListRow(row.def.name + (i == 0 ? "  (main)" : ""), i == app.selectedCamera, OutputsSummary(row)))
                {
                    app.selectedCamera = i;
                    confirmRemoveCam = false;
                }
            }

            Gap(4);
            if (Button("Add camera"))
            {
                app.AddCamera();
                confirmRemoveCam = false;
            }

            Hint(app.rigs.Count > 1 ? "Click a camera here or its preview (bottom left) to see it big and move it with the mouse." : "Each camera is its own source in OBS — e.g. one close-up and one full body.");

            var rig = app.SelectedRig;
            var cam = rig.def;
            Section(app.selectedCamera == 0 ? "Main camera" : "Selected camera");

            // The name buffer reloads only when the selected rig changes, so unsaved typing
            // survives redraws of the same camera.
            if (camNameFor != rig)
            {
                camNameFor = rig;
                camNameEdit = cam.name;
            }

            GUILayout.BeginHorizontal();
            camNameEdit = TextField(camNameEdit, "Camera name");
            string trimmed = camNameEdit?.Trim() ?? "";
            // Rename is enabled only for a non-empty trimmed name that differs from the current
            // one and is not used by another rig. "  Close " becomes "Close".
            GUI.enabled = trimmed.Length > 0 && trimmed != cam.name &&
                          !app.rigs.Exists(x => x != rig && x.def.name == trimmed);
            if (Button("Rename", false, 80))
            {
                cam.name = trimmed;
                // Outputs are restarted because the camera name is also the source name OBS sees.
                app.RestartOutputs(rig);
                s.Save();
            }

            // Re-enables GUI so widgets drawn after the Rename button are not greyed out.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            Hint("The name is what you pick in OBS.");

            Section("Send this camera to");
            if (Native.Platform.IsWindows)
            {
                // On Windows a single Spout2 toggle stands in for both OBS bits and shows as on
                // when either bit is set.
                bool spout = ToggleRow("OBS — Spout2  (recommended)", (cam.outputs & (Bits(CameraOutputs.Obs) | Bits(CameraOutputs.ObsCamera))) != 0,
                    $"Needs OBS's Spout2 plugin. OBS: Sources ▸ + ▸ Spout2 Capture ▸ \"{cam.name}\", Composite mode: Default.");
                if (spout)
                {
                    OutputState(rig.output.HasStream, rig.output.StreamConnected, "Sending (Spout2)");
                }

                // Since & binds tighter than |, the mask becomes the Obs bit (if the toggle is on)
                // plus the existing Virtual bit. A camera with only ObsCamera set is therefore
                // rewritten to Obs, restarted and saved.
                int set = (spout ? Bits(CameraOutputs.Obs) : 0) | cam.outputs & Bits(CameraOutputs.Virtual);
                if (set != cam.outputs)
                {
                    cam.outputs = set;
                    app.RestartOutputs(rig);
                    s.Save();
                }

                Hint("For Discord or video calls: start OBS's Virtual Camera with this source in the scene.");
            }
            else
            {
                // Elsewhere there are three independent toggles, one per output bit.
                bool stream = ToggleRow("OBS — main source  (recommended)", (cam.outputs & Bits(CameraOutputs.Obs)) != 0,
                    $"OBS: Sources ▸ + ▸ PipeWire Video ▸ \"{cam.name} (Spout)\".");
                // The status rows read the stored bits, not the new toggle values, so they update
                // on the pass after a change.
                if ((cam.outputs & Bits(CameraOutputs.Obs)) != 0)
                {
                    OutputState(rig.output.HasStream, rig.output.StreamConnected, "Connected to OBS");
                }

                bool webcamStyle = ToggleRow("OBS — webcam-style source", (cam.outputs & Bits(CameraOutputs.ObsCamera)) != 0,
                    $"OBS: Sources ▸ + ▸ Video Capture Device (PipeWire) ▸ \"{cam.name}\".");
                if ((cam.outputs & Bits(CameraOutputs.ObsCamera)) != 0)
                {
                    OutputState(rig.output.HasCamera, rig.output.CameraConnected, "Connected to OBS");
                }

                bool virt = ToggleRow("Virtual webcam", (cam.outputs & Bits(CameraOutputs.Virtual)) != 0,
                    "Shows up as a webcam in Discord, browsers and video-call apps.");
                // The mask is rebuilt from all three toggles, and any difference restarts this
                // rig's outputs and saves.
                int set = (stream ? Bits(CameraOutputs.Obs) : 0) | (webcamStyle ? Bits(CameraOutputs.ObsCamera) : 0) |
                          (virt ? Bits(CameraOutputs.Virtual) : 0);
                if (set != cam.outputs)
                {
                    cam.outputs = set;
                    app.RestartOutputs(rig);
                    s.Save();
                }

                if (virt)
                {
                    VirtualWebcamSettings(rig);
                }
            }

            Section("Size");
            // size is -1 for a width and height not in Resolutions, and then no segment is
            // highlighted.
            int size = Array.FindIndex(Resolutions, x => x.w == cam.width && x.h == cam.height);
            int picked = Segmented(Array.ConvertAll(Resolutions, x => x.label), size);
            if (picked != size && picked >= 0)
            {
                cam.width = Resolutions[picked].w;
                cam.height = Resolutions[picked].h;
                app.RestartOutputs(rig);
                s.Save();
            }

            Hint($"{cam.width}×{cam.height}. Changing it restarts this camera's sources.");

            Section("Framing");
            // Framing sliders write straight into the camera definition without restarting outputs
            // or saving here.
            cam.fov = Slider("Zoom (field of view)", cam.fov, 8, 60, "{0:0}°");
            cam.distance = Slider("Distance", cam.distance, 0.3f, 6, "{0:0.00} m");
            cam.pitch = Slider("Up / down", cam.pitch, -40, 40, "{0:0}°");
            cam.yaw = Slider("Left / right", cam.yaw, -90, 90, "{0:0}°");

            // Only the main one; extra ones are meant to stay put.
            if (app.selectedCamera == 0)
            {
                // The emote setting is written to Settings without a Save call in this method.
                bool emoteFullBody = ToggleRow("Full body during emotes", s.emoteFullBody,
                    "Zooms out while a VRChat emote or dance from the avatar plays.");
                if (emoteFullBody != s.emoteFullBody)
                {
                    s.emoteFullBody = emoteFullBody;
                }
            }

            if (Button("Reset framing  (Alt+C)"))
            {
                app.ResetCamera(rig);
            }

            Hint("In the preview: right-drag to orbit, middle-drag to pan, scroll to zoom.");

            // Removing uses two clicks: the first arms confirmRemoveCam, and the second removes
            // the camera.
            if (app.selectedCamera > 0)
            {
                Gap(8);
                if (Button(confirmRemoveCam ? "Really remove this camera?" : "Remove camera"))
                {
                    if (confirmRemoveCam)
                    {
                        app.RemoveCamera(rig);
                        confirmRemoveCam = false;
                    }
                    else
                    {
                        confirmRemoveCam = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the row subtitle. For example, an OBS bit with a live connection plus the virtual
        /// bit gives "in OBS · webcam", and no bits gives "preview only".
        /// </summary>
        string OutputsSummary(AppController.CameraRig r)
        {
            var where = new List<string>();
            if ((r.def.outputs & (Bits(CameraOutputs.Obs) | Bits(CameraOutputs.ObsCamera))) != 0)
            {
                where.Add(r.output.Connected ? "in OBS" : "OBS");
            }

            if ((r.def.outputs & Bits(CameraOutputs.Virtual)) != 0)
            {
                where.Add("webcam");
            }

            return where.Count == 0 ? "preview only" : string.Join(" · ", where);
        }

        /// <summary>
        /// Shows one of three states: an error when the source could not be created, okText when
        /// connected, and otherwise waiting.
        /// </summary>
        void OutputState(bool exists, bool connected, string okText)
        {
            if (!exists)
            {
                Status(Tone.Error, "Couldn't create this source (see the log)");
            }
            else if (connected)
            {
                Status(Tone.Ok, okText);
            }
            else
            {
                Status(Tone.Off, "Waiting for OBS");
            }

            Gap(2);
        }

        /// <summary>
        /// Shows the virtual webcam status, device choice, driver install or create actions, and
        /// the fill colour for this rig.
        /// </summary>
        void VirtualWebcamSettings(AppController.CameraRig rig)
        {
            var cam = rig.def;
            var po = rig.output;
            var now = Time.unscaledTime;
            // The device list is refreshed at most every 3 seconds and only during Layout. IMGUI
            // needs the same controls in the Layout and Repaint events of a frame, so changing the
            // list between them would break layout.
            if (Event.current.type == EventType.Layout && now - vcamsAt > 3f)
            {
                vcams = Vtpw.ListVirtualCams();
                vcamsAt = now;
            }

            if (po.HasVcam)
            {
                Status(Tone.Ok, $"Sending to {VcamLabel(po.VcamDevice)}");
            }
            else
            {
                // An unstarted webcam shows a warning when no devices exist and an error when
                // devices exist but none is in use, with VcamError or "Not started" as the text.
                Status(vcams.Count == 0 ? Tone.Warn : Tone.Error, po.VcamError ?? "Not started");
            }

            GUILayout.Label("Device", propLabel);
            // "Automatic" skips OBS's own one; it only carries the feed while OBS has it turned on.
            if (ListRow("Automatic", string.IsNullOrEmpty(cam.vcamDevice), "first free one"))
            {
                // An empty vcamDevice is the stored form of Automatic.
                cam.vcamDevice = "";
                app.RestartOutputs(rig);
                app.settings.Save();
            }

            foreach (var v in vcams)
            {
                // Each row shows the label, or the device string when the label is empty, with the
                // device string as the subtitle.
                if (ListRow(string.IsNullOrEmpty(v.label) ? v.device : v.label, cam.vcamDevice == v.device,
                        v.device))
                {
                    cam.vcamDevice = v.device;
                    app.RestartOutputs(rig);
                    app.settings.Save();
                }
            }

            // The OBS hint appears only when some listed device's label contains "OBS", ignoring
            // case.
            if (vcams.Exists(v => v.label.IndexOf("OBS", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                Hint("\"OBS Virtual Camera\" only works while OBS's own virtual camera is off. Automatic never uses it.");
            }

            // Both the install and create buttons are disabled while a creation is running.
            GUI.enabled = !vcamCreating;
            if (!VcamDriverInstalled())
            {
                // Don't overwrite a result already shown.
                if (vcamCreateStatus == null)
                {
                    Status(Tone.Warn, "Virtual webcam support isn't installed");
                }

                if (Button(vcamCreating ? "Installing…" : "Install virtual webcam support", true))
                {
                    CreateVirtualWebcam(true);
                }

                GUI.enabled = true;
                // A stored vcamCreateStatus replaces the default explanation, so the result of the
                // last attempt stays visible.
                Hint(vcamCreateStatus ?? "Needed for the Discord app and Zoom. Asks for your password, installs the v4l2loopback driver for your system and starts it with your PC. OBS and browsers can use this app's PipeWire camera without it.");
            }
            else
            {
                if (Button(vcamCreating ? "Creating…" : "Create a virtual webcam"))
                {
                    CreateVirtualWebcam(false);
                }

                GUI.enabled = true;
                Hint(vcamCreateStatus ?? "Asks for your password. If support was installed from here, the webcam also comes back by itself after a restart.");
            }

            GUILayout.Label("Background", propLabel);
            // Backgrounds are matched without regard to case. An unmatched value gives -1 and no
            // segment is highlighted.
            int cur = Array.FindIndex(VcamBackgrounds, x =>
                string.Equals(x.device, cam.vcamBackground, StringComparison.OrdinalIgnoreCase));
            int pick = Segmented(Array.ConvertAll(VcamBackgrounds, x => x.label), cur);
            if (pick != cur && pick >= 0)
            {
                cam.vcamBackground = VcamBackgrounds[pick].device;
                app.RestartOutputs(rig);
                app.settings.Save();
            }

            Hint("Webcams can't be transparent, so this colour fills the background (unless you picked a sky).");
        }

        /// <summary>
        /// When no device matches, Find yields a default entry with an empty label, and only the
        /// device string is shown.
        /// </summary>
        string VcamLabel(string device)
        {
            var v = vcams.Find(x => x.device == device);
            return string.IsNullOrEmpty(v.label) ? device : $"{v.label} ({device})";
        }

        /// <summary>
        /// Checks for the v4l2loopback driver once per process and caches the answer in the static
        /// vcamDriver field. Later calls return the cached value until that field is reset.
        /// </summary>
        static bool VcamDriverInstalled()
        {
            if (vcamDriver.HasValue)
            {
                return vcamDriver.Value;
            }

            // A directory under /sys/module means the module is currently loaded.
            bool found = Directory.Exists("/sys/module/v4l2loopback");
            try
            {
                // Otherwise the module trees for the running kernel release are searched, under
                // both /usr/lib/modules and /lib/modules.
                string release = File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
                foreach (string root in new[] { "/usr/lib/modules/" + release, "/lib/modules/" + release })
                {
                    if (!found && Directory.Exists(root))
                    {
                        // The pattern also matches compressed modules such as v4l2loopback.ko.xz,
                        // and the loop stops at the first hit.
                        foreach (string path in Directory.EnumerateFiles(root, "v4l2loopback.ko*",
                                     SearchOption.AllDirectories))
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }

            // Any I/O error is swallowed and the result found so far is cached, so an unreadable
            // tree counts as not installed.
            vcamDriver = found;
            return found;
        }
    }
}
