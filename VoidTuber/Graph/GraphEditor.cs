/*
 * Draws and edits a node graph on an immediate-mode Unity GUI canvas. DrawCanvas is called for
 * each GUI event: it stores the canvas rect, sends the event through HandleInput, draws the grid
 * and links with GL lines on Repaint, then draws every node and any open overlay with GUI calls.
 * Node positions are canvas units stored on each NodeData, while pan and zoom live on the
 * GraphData, and ToScreen and ToCanvas convert between the two spaces. Input state such as the
 * dragged node, the wire in progress and the open menu is kept in fields between events. Graph
 * edits made through input and menus call runner.MarkDirty(graph).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VTuber.Graph {
/// <summary>
/// The host assigns runner, graph, blockers and leftInset; runner is dereferenced whenever graph is
/// non-null, so both are needed together.
/// </summary>
public class GraphEditor {
    public GraphRunner runner;
    public GraphData graph;
    /// <summary>
    /// The node that Delete and Ctrl+D act on; it is set by clicks, Place and Duplicate, and
    /// cleared by deletion or by a click on empty canvas.
    /// </summary>
    public NodeData selected;
    /// <summary>
    /// In HandleInput a point inside any of these counts as outside the canvas, so wheel and
    /// mouse-down there are ignored; null means nothing blocks.
    /// </summary>
    public List<Rect> blockers;     // screen-space rects that own mouse input this frame
    /// <summary>
    /// Only shifts the hints, the hint bar and FrameAll's pan; hit testing and line clipping still
    /// use the full area.
    /// </summary>
    public float leftInset;     // x where the canvas area starts

    /// <summary>
    /// Canvas units, scaled by Zoom when drawn; HeaderH also serves as grid spacing and as the
    /// Duplicate offset.
    /// </summary>
    const float NodeW = 210, HeaderH = 24, RowH = 18, PortR = 6;

    // drawing helpers
    Material lineMat;
    Texture2D white;
    Texture2D round;
    GUIStyle title, body, portLabel;
    /// <summary>
    /// Shared by all editors and keyed by the colour as passed in; Solid rebuilds an entry whose
    /// texture has been destroyed.
    /// </summary>
    static readonly Dictionary<Color, Texture2D> solids = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Stored on the graph in screen pixels, not scaled by zoom, so each graph keeps its own view.
    /// </summary>
    Vector2 Pan { get { return new Vector2(graph.panX, graph.panY); } set { graph.panX = value.x; graph.panY = value.y; } }
    /// <summary>
    /// Clamped on every set, so repeated wheel steps stop at 0.4 and 1.6.
    /// </summary>
    float Zoom { get { return graph.zoom; } set { graph.zoom = Mathf.Clamp(value, 0.4f, 1.6f); } }
    /// <summary>
    /// Example: area at (100,50), pan (40,90), zoom 0.5, canvas point (200,100) maps to (240,190).
    /// </summary>
    Vector2 ToScreen(Vector2 p) { return area.position + Pan + p * Zoom; }
    /// <summary>
    /// Inverse of ToScreen; it depends on area from the latest DrawCanvas call.
    /// </summary>
    Vector2 ToCanvas(Vector2 s) { return (s - area.position - Pan) / Zoom; }

    void Init() {
        // lineMat doubles as the initialised flag, so the setup runs once per editor.
        if (lineMat) return;
        // Alpha blending, no culling, no depth writes and an always-passing depth test let GL
        // lines draw over the GUI regardless of depth.
        lineMat = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
        lineMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        lineMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        lineMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        lineMat.SetInt("_ZWrite", 0);
        lineMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        white = Texture2D.whiteTexture;
        // A 32×32 white disc whose alpha falls from 1 to 0 within about a pixel of radius 15.5,
        // giving port dots a soft edge: a pixel centred 15 from the middle gets 0.5, one at 16
        // gets 0.
        round = new Texture2D(32, 32) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++) {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f));
                round.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(15.5f - d)));
            }
        round.Apply();
    }
    void Styles() {
        // Rebuilt only when the zoom-scaled title size changes: zoom 1 gives 12, zoom 1.1 gives 13
        // and triggers a rebuild. The fixed-size menu styles are rebuilt along with the rest.
        if (title != null && title.fontSize == Mathf.RoundToInt(12 * Zoom)) return;
        var fg = new Color(0.9f, 0.91f, 0.92f);
        var dim = new Color(0.62f, 0.64f, 0.67f);
        title = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12 * Zoom), fontStyle = FontStyle.Bold, normal = { textColor = fg }, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        body = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11 * Zoom), normal = { textColor = dim }, clipping = TextClipping.Clip, wordWrap = false };
        portLabel = new GUIStyle(body) { alignment = TextAnchor.MiddleRight };
        menuItem = new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = fg }, hover = { textColor = Color.white, background = Solid(new Color(1, 1, 1, 0.08f)) }, padding = new RectOffset(16, 8, 3, 3) };
        menuHeader = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, normal = { textColor = dim }, padding = new RectOffset(8, 8, 6, 2) };
        hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = dim }, alignment = TextAnchor.MiddleCenter, wordWrap = true };
    }
    GUIStyle menuItem, menuHeader, hintStyle;
    static Texture2D Solid(Color c) {
        // The bool test on the texture also rejects a cached texture that has been destroyed. The
        // pixel stores the colour after UiTheme.C, while the cache key is the raw colour.
        Texture2D t; if (solids.TryGetValue(c, out t) && t) return t;
        t = new Texture2D(1, 1); t.SetPixel(0, 0, VTuber.App.UiTheme.C(c)); t.Apply(); return solids[c] = t;
    }

    float NodeHeight(NodeData n) {
        // Header plus a 24-unit summary row, plus one RowH row per output only when there are two
        // or more. Three outputs give 24+24+54 = 102, one gives 48, and an unknown type counts as
        // one output.
        var def = NodeLibrary.Get(n.type);
        int outs = def?.Outputs(n).Length ?? 1;
        bool multi = outs > 1;
        return HeaderH + 24f + (multi ? outs * RowH : 0f);
    }
    Rect NodeRect(NodeData n) { var p = ToScreen(new Vector2(n.x, n.y)); return new Rect(p.x, p.y, NodeW * Zoom, NodeHeight(n) * Zoom); }
    Vector2 InPort(NodeData n) { var r = NodeRect(n); return new Vector2(r.x, r.y + HeaderH * Zoom / 2); }
    Vector2 OutPort(NodeData n, int i) {
        var r = NodeRect(n);
        var def = NodeLibrary.Get(n.type);
        // A single output sits beside the header, level with the input port. Several outputs sit
        // in rows below the summary, matching NodeHeight: at zoom 1, port 1 lies 24+24+18+9 = 75
        // below the node top.
        if ((def?.Outputs(n).Length ?? 1) <= 1) return new Vector2(r.xMax, r.y + HeaderH * Zoom / 2);
        return new Vector2(r.xMax, r.y + (HeaderH + 24 + RowH * i + RowH / 2) * Zoom);
    }

    /// <summary>
    /// Scans from the end because later nodes draw on top, so the topmost node under the cursor
    /// wins. MouseDown moves a grabbed node to the end to keep this true.
    /// </summary>
    NodeData NodeAt(Vector2 mouse) { for (int i = graph.nodes.Count - 1; i >= 0; i--) if (NodeRect(graph.nodes[i]).Contains(mouse)) return graph.nodes[i]; return null; }
    (NodeData node, int port) OutPortAt(Vector2 mouse) {
        // Returns the first port within 10 scaled units of the mouse, or (null, 0). MouseDown
        // tests this before NodeAt, so a port click beats a click on the node body.
        foreach (var n in graph.nodes) {
            int outs = NodeLibrary.Get(n.type)?.Outputs(n).Length ?? 1;
            for (int i = 0; i < outs; i++) if (Vector2.Distance(OutPort(n, i), mouse) <= 10f * Zoom) return (n, i);
        }
        return (null, 0);
    }
    NodeData InPortAt(Vector2 mouse) {
        foreach (var n in graph.nodes) {
            var def = NodeLibrary.Get(n.type);
            // Trigger nodes have no input port. A node of unknown type is still tested, because
            // def?.trigger == true is false when def is null.
            if (def?.trigger == true) continue;
            if (Vector2.Distance(InPort(n), mouse) <= 10f * Zoom) return n;
        }
        return null;
    }
    #region Drawing

    Rect area;
    Vector2 screenOffset;   // screen-space top-left of the canvas area (for correct shader matrix)
    /// <summary>
    /// Input runs before drawing, so this event's drawing already reflects it. GL grid and links
    /// draw only on Repaint. Nodes and labels run on every event so GUI controls see consistent
    /// layout. Links come before nodes so nodes cover wire ends, and overlays come last so they sit
    /// on top.
    /// </summary>
    public void DrawCanvas(Rect r) {
        Init();
        area = r;
        // GL vertices are placed in screen pixels, while GUI coordinates can be offset by an
        // enclosing group or window; this offset bridges the two.
        screenOffset = GUIUtility.GUIToScreenPoint(Vector2.zero);
        VTuber.App.UiTheme.DrawRounded(r, new Color(0.155f, 0.160f, 0.175f), 8);
        // Without a graph only the hint is drawn and input is skipped, so runner is never used.
        if (graph == null) { Styles(); GUI.Label(r, "Pick or create a graph on the left.", hintStyle); return; }
        Styles();
        var e = Event.current;
        HandleInput(e);
        if (e.type == EventType.Repaint) { DrawGrid(); DrawLinks(); }
        foreach (var n in graph.nodes) DrawNode(n);
        if (graph.nodes.Count == 0) GUI.Label(new Rect(r.x + leftInset, r.y + r.height / 2 - 40, r.width - leftInset, 80), "Right-click to add a node.\nStart with a trigger (Twitch ▸ Channel point redeem), then wire it to an action.", hintStyle);
        // hint bar
        var hb = new Rect(r.x + leftInset + 6, r.yMax - 28, r.width - leftInset - 12, HeaderH);
        if (e.type == EventType.Repaint) VTuber.App.UiTheme.DrawRounded(hb, new Color(0.155f, 0.160f, 0.175f, 0.95f), 4);
        GUI.Label(new Rect(r.x + leftInset + 12, r.yMax - 23, r.width - leftInset - HeaderH, 20),
            "Right-click: add · drag from ● to wire · right-click ● to unwire · Del: delete · wheel: zoom · drag empty space: pan", body);
        // At most one overlay is open, because HandleInput returns early while either is showing
        // and so neither can be opened then.
        if (contextNode != null) DrawContextMenu();
        if (menuOpen) DrawAddMenu();
    }

    void DrawGrid() {
        // Spacing is one header height at the current zoom. C# % keeps the sign, so a negative
        // remainder is shifted up: area.x 0, pan −30 and spacing 24 give −6, so the first line
        // falls at 18.
        float s = HeaderH * Zoom;
        Color a = new Color(1, 1, 1, 0.012f);
        BeginLines(); GL.Color(a);
        float ox = (area.x + Pan.x) % s, oy = (area.y + Pan.y) % s;
        for (float x = area.x + (ox < 0 ? ox + s : ox); x < area.xMax; x += s) { GL.Vertex3(x, area.y, 0); GL.Vertex3(x, area.yMax, 0); }
        for (float y = area.y + (oy < 0 ? oy + s : oy); y < area.yMax; y += s) { GL.Vertex3(area.x, y, 0); GL.Vertex3(area.xMax, y, 0); }
        EndLines();
    }

    void DrawLinks() {
        BeginLines();
        float now = Time.unscaledTime;
        foreach (var l in graph.links) {
            var from = graph.Node(l.from); var to = graph.Node(l.to);
            if (from == null || to == null) continue;
            float tf, tr;
            // A link lights up when its target ran within 0.6 s and its source within 0.8 s, using
            // the runner's LastRun times in unscaled seconds.
            Color c = runner.LastRun.TryGetValue(to, out tf) && now - tf < 0.6f && runner.LastRun.TryGetValue(from, out tr) && now - tr < 0.8f
                ? new Color(0.55f, 0.95f, 0.75f, 0.95f) : new Color(0.75f, 0.78f, 0.82f, 0.55f);
            Bezier(OutPort(from, l.port), InPort(to), c);
        }
        // The wire being dragged is drawn last, from its output port to the mouse.
        if (wireFrom >= 0) { var n = graph.Node(wireFrom); if (n != null) Bezier(OutPort(n, wirePort), wireMouse, new Color(0.55f, 0.95f, 0.75f, 0.9f)); }
        EndLines();
    }

    void BeginLines() {
        // Sets a top-left-origin pixel projection over the whole screen, then shifts it by
        // screenOffset so GUI-space points land correctly. EndLines must follow to end the line
        // batch and pop the matrix.
        lineMat.SetPass(0);
        GL.PushMatrix(); GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
        GL.MultMatrix(Matrix4x4.Translate(new Vector3(screenOffset.x, screenOffset.y, 0)));
        GL.Begin(GL.LINES);
    }
    void EndLines() { GL.End(); GL.PopMatrix(); }
    void Bezier(Vector2 a, Vector2 b, Color c) {
        GL.Color(QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c);
        // The handle length is half the horizontal gap but at least 40 scaled units, so short or
        // backward links still leave their ports sideways: ports 300 apart get handles of 150. The
        // curve is drawn as 28 straight segments.
        float d = Mathf.Max(40 * Zoom, Mathf.Abs(b.x - a.x) * 0.5f);
        var c1 = a + new Vector2(d, 0); var c2 = b - new Vector2(d, 0);
        const int S = 28;
        Vector2 prev = a;
        for (int i = 1; i <= S; i++) {
            float t = i / (float)S, u = 1 - t;
            var p = u * u * u * a + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * b;
            ClippedLine(prev, p); ClippedLine(prev + Vector2.up, p + Vector2.up);   // 2px-thick
            prev = p;
        }
    }
    // Liang–Barsky clip against the canvas rect, so links never draw over other windows.
    void ClippedLine(Vector2 a, Vector2 b) {
        // t0 and t1 bound the part of the segment kept. Each Clip call tests one rect edge,
        // narrowing the range or rejecting the segment once it is empty. A segment parallel to an
        // edge (p≈0) survives only if it lies inside that edge (q ≥ 0). Example: x from −10 to 10
        // with xMin 0 gives t0 = 0.5, so drawing starts at x=0.
        float t0 = 0, t1 = 1;
        bool Clip(float p, float q) {
            if (Mathf.Approximately(p, 0)) return q >= 0;
            float t = q / p;
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
        var d = b - a;
        if (Clip(-d.x, a.x - area.xMin) && Clip(d.x, area.xMax - a.x) && Clip(-d.y, a.y - area.yMin) && Clip(d.y, area.yMax - a.y)) {
            var p0 = a + d * t0; var p1 = a + d * t1;
            GL.Vertex3(p0.x, p0.y, 0); GL.Vertex3(p1.x, p1.y, 0);
        }
    }

    void DrawNode(NodeData n) {
        var def = NodeLibrary.Get(n.type);
        var rect = NodeRect(n);
        // Nodes wholly outside the canvas are skipped; partly visible ones are drawn in full.
        if (!rect.Overlaps(area)) return;
        Color catColor;
        Color cat = def != null && NodeLibrary.CategoryColors.TryGetValue(def.category, out catColor) ? catColor : Color.gray;
        // The glow fades linearly over 0.6 s after the node last ran: 0.3 s later its alpha is
        // 0.5. The selected node's accent outline takes precedence over it.
        float lastRun; float glow = runner.LastRun.TryGetValue(n, out lastRun) ? Mathf.Clamp01(1f - (Time.unscaledTime - lastRun) / 0.6f) : 0;
        int rr = Mathf.RoundToInt(6 * Zoom);
        if (n == selected || glow > 0) VTuber.App.UiTheme.DrawRounded(new Rect(rect.x - 2, rect.y - 2, rect.width + 4, rect.height + 4), n == selected ? VTuber.App.UiTheme.Accent : new Color(0.55f, 0.95f, 0.75f, glow), rr + 2);
        Color bg = new Color(0.215f, 0.220f, 0.240f, 1);
        Color head = Color.Lerp(bg, cat, 0.55f); head.a = 1;
        VTuber.App.UiTheme.DrawRounded(rect, bg, rr);
        VTuber.App.UiTheme.DrawRounded(new Rect(rect.x, rect.y, rect.width, HeaderH * Zoom + rr), head, rr); // flatten the bottom corners
        // The header was drawn rr taller so that its rounded bottom lies here. This strip in the
        // body colour covers that bottom, leaving only the top corners rounded.
        if (Event.current.type == EventType.Repaint) GUI.DrawTexture(new Rect(rect.x, rect.y + HeaderH * Zoom, rect.width, rr), Solid(bg));
        GUI.Label(new Rect(rect.x + 10 * Zoom, rect.y, rect.width - 20 * Zoom, HeaderH * Zoom), def?.title ?? n.type, title);
        var sum = def?.Summary(n) ?? "";
        // Only the first line of a multi-line summary shows, followed by an ellipsis.
        if (sum.Contains("\n")) sum = sum.Split('\n')[0] + "…";
        GUI.Label(new Rect(rect.x + 10 * Zoom, rect.y + (HeaderH + 3) * Zoom, rect.width - 20 * Zoom, RowH * Zoom), sum, body);
        if (def != null && !def.trigger) Dot(InPort(n), new Color(0.8f, 0.82f, 0.85f));
        // An unknown type draws one output, matching the one-output fallback in NodeHeight and
        // OutPort. Port names are labelled only when there are several outputs.
        var outs = def?.Outputs(n) ?? new[] { "next" };
        for (int i = 0; i < outs.Length; i++) {
            var p = OutPort(n, i); Dot(p, cat);
            if (outs.Length > 1) GUI.Label(new Rect(rect.x, p.y - RowH * Zoom / 2, rect.width - 12 * Zoom, RowH * Zoom), outs[i], portLabel);
        }
    }
    void Dot(Vector2 c, Color col) {
        float s = PortR * Zoom;
        // Tints the white disc through GUI.color, then restores the previous colour so later
        // controls are unaffected.
        var prev = GUI.color; GUI.color = col;
        GUI.DrawTexture(new Rect(c.x - s, c.y - s, s * 2, s * 2), round);
        GUI.color = prev;
    }

    #endregion

    #region Input

    /// <summary>
    /// dragNode and wireFrom hold node ids, with −1 meaning none. The dragged node is looked up
    /// again on each event.
    /// </summary>
    int dragNode = -1; Vector2 dragOffset;
    bool panning; Vector2 panStart, panMouse;
    int wireFrom = -1; int wirePort; Vector2 wireMouse;
    /// <summary>
    /// menuPos is the screen point where the add menu opens; menuCanvasPos is where a placed node
    /// will go, in canvas units.
    /// </summary>
    bool menuOpen; Vector2 menuPos, menuCanvasPos; string menuFilter = ""; Vector2 menuScroll;
    NodeData contextNode; Vector2 contextPos;

    void HandleInput(Event e) {
        var ms = e.mousePosition;
        // Only the wheel, mouse-down and the drop-to-menu case check inArea, so drags and releases
        // still finish after the mouse leaves the canvas.
        bool inArea = area.Contains(ms) && (blockers == null || !blockers.Any(b => b.Contains(ms)));
        // overlays eat mouse events
        if (menuOpen || contextNode != null) {
            // A click outside the open overlay closes it and drops any pending wire, and Escape
            // does the same. All other events return untouched so the menu's own buttons receive
            // them.
            if (e.type == EventType.MouseDown && (!MenuRect().Contains(ms) && !ContextRect().Contains(ms))) { menuOpen = false; contextNode = null; pendingWire = null; e.Use(); }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { menuOpen = false; contextNode = null; pendingWire = null; e.Use(); }
            return;
        }
        switch (e.type) {
            case EventType.ScrollWheel:
                if (!inArea) break;
                // Zooms about the cursor: it records the canvas point under the mouse, changes the
                // zoom, then pans so that point is back under the mouse. Positive delta.y shrinks
                // the view by 10%.
                var before = ToCanvas(ms);
                Zoom *= e.delta.y > 0 ? 0.9f : 1.1f;
                Pan += ms - ToScreen(before);
                runner.MarkDirty(graph); e.Use(); break;
            case EventType.MouseDown:
                if (!inArea) break;
                if (e.button == 2) { panning = true; panStart = Pan; panMouse = ms; e.Use(); break; }
                var (outNode, outPort) = OutPortAt(ms);
                // Right-click order: an output port drops every link from that port, an input port
                // drops every link into the node, a node body opens its context menu, and empty
                // space opens the add menu.
                if (e.button == 1) {
                    if (outNode != null) { graph.links.RemoveAll(l => l.from == outNode.id && l.port == outPort); runner.MarkDirty(graph); e.Use(); break; }
                    var inNode = InPortAt(ms);
                    if (inNode != null) { graph.links.RemoveAll(l => l.to == inNode.id); runner.MarkDirty(graph); e.Use(); break; }
                    var hit = NodeAt(ms);
                    if (hit != null) { selected = hit; contextNode = hit; contextPos = ms; }
                    else { menuOpen = true; menuPos = ms; menuCanvasPos = ToCanvas(ms); menuFilter = ""; menuScroll = Vector2.zero; }
                    e.Use(); break;
                }
                if (e.button != 0) break;
                // Clearing keyboard focus lets the KeyDown branch handle Delete and Ctrl+D, since
                // it requires that no control has focus.
                GUIUtility.keyboardControl = 0;
                if (outNode != null) { wireFrom = outNode.id; wirePort = outPort; wireMouse = ms; e.Use(); break; }
                var h = NodeAt(ms);
                // A grabbed node moves to the end of the list so it draws and hit-tests on top.
                // dragOffset keeps the grab point fixed relative to the node's corner.
                if (h != null) { selected = h; dragNode = h.id; dragOffset = ToCanvas(ms) - new Vector2(h.x, h.y); graph.nodes.Remove(h); graph.nodes.Add(h); }
                else { selected = null; panning = true; panStart = Pan; panMouse = ms; }
                e.Use(); break;
            case EventType.MouseDrag:
                if (wireFrom >= 0) { wireMouse = ms; e.Use(); break; }
                if (dragNode >= 0) {
                    var dn = graph.Node(dragNode);
                    if (dn != null) {
                        var p = ToCanvas(ms) - dragOffset;
                        // Snaps the corner to a 12-unit canvas grid unless Shift is held: 29
                        // becomes 24, and 31 becomes 36.
                        if (!e.shift) { p.x = Mathf.Round(p.x / 12) * 12; p.y = Mathf.Round(p.y / 12) * 12; }
                        dn.x = p.x; dn.y = p.y;
                        runner.MarkDirty(graph);
                    }
                    e.Use(); break;
                }
                if (panning) { Pan = panStart + (ms - panMouse); e.Use(); }
                break;
            case EventType.MouseUp:
                // A drop anywhere on a node body links to it unless it is a trigger. A drop on
                // empty canvas keeps the wire pending and opens the add menu 12 units up, where a
                // new node's input port (half the header height) lines up with the cursor before
                // snapping. Anywhere else the wire is discarded.
                if (wireFrom >= 0) {
                    var target = NodeAt(ms);
                    if (target != null && NodeLibrary.Get(target.type)?.trigger != true) { graph.Link(wireFrom, wirePort, target.id); runner.MarkDirty(graph); }
                    else if (target == null && inArea) { pendingWire = (wireFrom, wirePort); menuOpen = true; menuPos = ms; menuCanvasPos = ToCanvas(ms) - new Vector2(0, 12); menuFilter = ""; menuScroll = Vector2.zero; }
                    wireFrom = -1;
                    e.Use();
                }
                // Panning is marked dirty once on release rather than on every drag step.
                if (panning) runner.MarkDirty(graph);
                dragNode = -1; panning = false; break;
            case EventType.KeyDown:
                // Skipped while a text field or other control has focus, so Backspace typed there
                // does not delete the node.
                if (GUIUtility.keyboardControl == 0 && selected != null) {
                    if (e.keyCode == KeyCode.Delete || e.keyCode == KeyCode.Backspace) { DeleteSelected(); e.Use(); }
                    else if (e.keyCode == KeyCode.D && e.control) { Duplicate(selected); e.Use(); }
                }
                break;
        }
    }
    void StartPan(Vector2 m) { panning = true; panStart = Pan; panMouse = m; }
    void DeleteSelected() {
        if (selected == null) return;
        // Removes the node from the graph and from runner.State, then clears the selection.
        graph.Remove(selected); runner.State.Remove(selected); selected = null; runner.MarkDirty(graph);
    }
    void Duplicate(NodeData n) {
        // The copy is offset 24 units on both axes. Its props are new Prop objects holding the
        // same k and v, so the two nodes do not share list items.
        var copy = graph.Add(n.type, n.x + HeaderH, n.y + HeaderH);
        copy.props = n.props.Select(p => new Prop { k = p.k, v = p.v }).ToList();
        selected = copy; runner.MarkDirty(graph);
    }

    (int from, int port)? pendingWire;

    #endregion

    #region overlays

    /// <summary>
    /// The 240×410 menu is pushed left and up to stay inside the canvas. When closed it returns
    /// Rect.zero, so the outside-click test only sees the overlay that is open.
    /// </summary>
    Rect MenuRect() { if (!menuOpen) return Rect.zero; return new Rect(Mathf.Min(menuPos.x, area.xMax - 250), Mathf.Min(menuPos.y, area.yMax - 420), 240, 410); }
    /// <summary>
    /// Trigger nodes get a taller menu to fit the extra Test entry.
    /// </summary>
    Rect ContextRect() { return contextNode == null ? Rect.zero : new Rect(contextPos.x, contextPos.y, 170, NodeLibrary.Get(contextNode.type)?.trigger == true ? 84 : 60); }

    /// <summary>
    /// Lists definitions by category, filtered case-insensitively on title or category. The filter
    /// field takes focus back on each repaint so typing goes straight to it. A button places its
    /// node, and ExitGUI ends this GUI pass after the change. Enter places the first match shown.
    /// </summary>
    void DrawAddMenu() {
        var rt = MenuRect();
        GUI.DrawTexture(new Rect(rt.x - 1, rt.y - 1, rt.width + 2, rt.height + 2), Solid(new Color(1, 1, 1, 0.12f)));
        GUI.DrawTexture(rt, Solid(new Color(.110f, .115f, .125f, 0.99f)));
        GUILayout.BeginArea(new RectOffset(4, 4, 6, 6).Remove(rt));
        GUI.SetNextControlName("nodeFilter");
        menuFilter = GUILayout.TextField(menuFilter);
        if (Event.current.type == EventType.Repaint && GUI.GetNameOfFocusedControl() != "nodeFilter") GUI.FocusControl("nodeFilter");
        menuScroll = GUILayout.BeginScrollView(menuScroll);
        NodeDef first = null;
        foreach (var cat in NodeLibrary.Categories) {
            var items = NodeLibrary.All.Where(d => d.category == cat && (menuFilter.Length == 0 || d.title.IndexOf(menuFilter, StringComparison.OrdinalIgnoreCase) >= 0 || d.category.IndexOf(menuFilter, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (items.Count == 0) continue;
            GUILayout.Label(cat.ToUpperInvariant(), menuHeader);
            foreach (var d in items) {
                first = first ?? d;
                if (GUILayout.Button((d.trigger ? "⚡ " : "") + d.title, menuItem)) { Place(d); GUIUtility.ExitGUI(); }
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        var ev = Event.current;
        if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)) if (first != null) { Place(first); ev.Use(); }
    }
    void Place(NodeDef d) {
        // Snaps the drop point to the same 12-unit grid as dragging. A pending wire is completed
        // only when the new node is not a trigger, and it is cleared either way.
        float px = Mathf.Round(menuCanvasPos.x / 12) * 12, py = Mathf.Round(menuCanvasPos.y / 12) * 12;
        var n = graph.Add(d.type, px, py);
        if (pendingWire != null && !d.trigger) graph.Link(pendingWire.Value.from, pendingWire.Value.port, n.id);
        pendingWire = null;
        selected = n; menuOpen = false;
        GUIUtility.keyboardControl = 0;
        runner.MarkDirty(graph);
    }

    void DrawContextMenu() {
        var rt = ContextRect();
        GUI.DrawTexture(new Rect(rt.x - 1, rt.y - 1, rt.width + 2, rt.height + 2), Solid(new Color(1, 1, 1, 0.12f)));
        GUI.DrawTexture(rt, Solid(new Color(.110f, .115f, .125f, 0.99f)));
        GUILayout.BeginArea(new RectOffset(2, 2, 4, 4).Remove(rt));
        var n = contextNode;
        // Each action closes the menu by clearing contextNode. Delete first selects the node
        // because DeleteSelected works on the selection.
        if (NodeLibrary.Get(n.type)?.trigger == true && GUILayout.Button("Test (fake event)", menuItem)) { runner.TestTrigger(graph, n); contextNode = null; }
        if (GUILayout.Button("Duplicate   Ctrl+D", menuItem)) { Duplicate(n); contextNode = null; }
        if (GUILayout.Button("Delete   Del", menuItem)) { selected = n; DeleteSelected(); contextNode = null; }
        GUILayout.EndArea();
    }

    #endregion

    /// <summary>Reset zoom/pan so all nodes are visible.</summary>
    public void FrameAll() {
        // With no graph or no nodes, resets to zoom 1 and a pan just past the inset.
        if (graph == null || graph.nodes.Count == 0) { Pan = new Vector2(leftInset + 40, 90); Zoom = 1; return; }
        float minX = graph.nodes.Min(n => n.x), minY = graph.nodes.Min(n => n.y);
        // Bounds cover the node corners plus their width and height, in canvas units.
        float maxX = graph.nodes.Max(n => n.x + NodeW), maxY = graph.nodes.Max(n => n.y + NodeHeight(n));
        float aw = area.width - leftInset - 80, ah = area.height - 100;
        // Fits the bounds into the area minus margins, clamped to 0.75–1, so it never zooms in
        // past 1. Example: 1000 units wide with 700 available gives 0.7, which is raised to 0.75.
        // It uses the area from the last DrawCanvas.
        Zoom = aw > 0 && ah > 0 ? Mathf.Clamp(Mathf.Min(aw / Mathf.Max(1, maxX - minX), ah / Mathf.Max(1, maxY - minY)), 0.75f, 1f) : 1f;
        // Places the top-left node corner 40 pixels past the inset and 50 pixels down.
        Pan = new Vector2(leftInset + 40 - minX * Zoom, 50 - minY * Zoom);
    }
}
}
