/*
 * Runs the aiming step for calling an air strike. Begin toggles aiming on, and Update runs each
 * frame while it is active. Update cancels on any blocking state, cycles the mode, and lets
 * UpdateTarget raycast from the camera to set the shared s_target, s_dir and s_valid. UpdateMarker
 * then reads those fields to redraw a ground-hugging outline and arrow, and a left click goes to
 * Confirm. Confirm stamps the mode group's cooldown as server time in the player's custom data and
 * hands the strike to Net.Call. OnGUI draws the mode line and hint from the same static state.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AirStrike;

internal static class Aim
{
    /// <summary>
    /// Napalm shares this key with bombs, so calling either one starts the cooldown for both.
    /// </summary>
    private const string BomberCooldownKey = "AirStrike_LastCall";          // the bombers' call (bombs, napalm)
    private const string HeliCooldownKey = "AirStrike_LastValkyries";       // the helicopters
    private const float MarkerLift = 0.4f;
    /// <summary>
    /// The helicopter circle is drawn with 64 chords. The loop writes 65 points, and the last one
    /// repeats the first to close the ring.
    /// </summary>
    private const int CircleSegments = 64;

    private static StrikeMode s_mode = StrikeMode.Bombs;                    // held until a strike goes out
    private static readonly List<Vector3> s_points = new List<Vector3>();
    private static readonly Color BombColor = new Color(1f, 0.15f, 0.1f, 0.9f);
    private static readonly Color NapalmColor = new Color(1f, 0.55f, 0.05f, 0.9f);
    private static readonly Color HeliColor = new Color(0.35f, 1f, 0.45f, 0.9f);
    private static readonly Color CooldownColor = new Color(0.65f, 0.65f, 0.65f, 0.9f);

    /// <summary>
    /// Begin and Cancel set this. Update and OnGUI do nothing while it is false.
    /// </summary>
    public static bool Active;
    /// <summary>
    /// This is true only after UpdateTarget found a hit within range with a usable heading. Both
    /// the marker and Confirm depend on it.
    /// </summary>
    private static bool s_valid;
    private static Vector3 s_target, s_dir;
    private static GameObject s_marker;
    private static LineRenderer s_outline, s_arrow;
    private static int s_aimMask, s_groundMask;
    private static GUIStyle s_style;

    /// <summary>Hotkey: opens aiming while no aiming is in progress, cancels an ongoing one.</summary>
    public static void Begin()
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        // The same hotkey closes an open aiming session, so Begin works as a toggle.
        if (Active) { Cancel(); return; }
        if (p.InInterior()) { Show(Loc.T("$airstrike_indoors")); return; }
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        Active = true;
        // Clearing this keeps Confirm from using a target left over from an earlier session.
        s_valid = false;                                                // no target until the next update
        Sounds.PlayAt(Sounds.Horn, p.transform.position + Vector3.up * 1.6f, 1f, 15f);
    }

    public static void Cancel()
    {
        Active = false;
        s_valid = false;
        if (s_marker) s_marker.SetActive(false);
    }

    private static void Show(string text)
    {
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    // Each mode group keeps its own clock on the player
    private static string CooldownKey(StrikeMode mode) => mode == StrikeMode.Valkyries ? HeliCooldownKey : BomberCooldownKey;

    /// <summary>
    /// Returns the remaining cooldown, which is negative once it has passed, so callers test for a
    /// value above zero. For example, with sent 1000, a cooldown of 300 and now 1100, it returns
    /// 200. A missing or unparsable stamp counts as no cooldown.
    /// </summary>
    private static float CooldownLeft(Player p, StrikeMode mode)
    {
        if (!ZNet.instance || !p.m_customData.TryGetValue(CooldownKey(mode), out var ts)) return 0f;
        if (!double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out var sent)) return 0f;
        var now = ZNet.instance.GetTimeSeconds();
        // A stamp that lies in the future cannot be measured against the current clock, so it is
        // ignored.
        if (now < sent) return 0f;              // clock from before a world restart
        var s = mode == StrikeMode.Valkyries ? Cfg.HeliCooldown : Cfg.Cooldown;
        return (float)(sent + s - now);
    }

    private static string FormatTime(float seconds)
    {
        // Rounding up means a fraction of a second still shows as one second. For example, 75.2
        // becomes 76, shown as 1:16.
        var s = Mathf.CeilToInt(seconds);
        return s / 60 + ":" + (s % 60).ToString("00");
    }

    private static StrikeMode NextMode(StrikeMode m) => m switch
    {
        StrikeMode.Bombs => StrikeMode.Napalm,
        StrikeMode.Napalm => StrikeMode.Valkyries,
        _ => StrikeMode.Bombs,
    };

    private static string ModeName(StrikeMode m) => Loc.T(m switch
    {
        StrikeMode.Valkyries => "$airstrike_mode_valkyries",
        StrikeMode.Napalm => "$airstrike_mode_napalm",
        _ => "$airstrike_mode_bombs",
    });

    private static Color ModeColor(StrikeMode m) => m switch
    {
        StrikeMode.Valkyries => HeliColor,
        StrikeMode.Napalm => NapalmColor,
        _ => BombColor,
    };

    public static void Update()
    {
        if (!Active) return;
        var p = Player.m_localPlayer;
        // Any state that takes over input or the camera ends aiming instead of pausing it.
        if (!p || p.IsDead() || p.InPlaceMode() || p.IsTeleporting()
            || !GameCamera.instance || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || Console.IsVisible())
        { Cancel(); return; }
        // The mode cycles Bombs, Napalm, Valkyries and back to Bombs. s_mode is static, so the
        // next aiming session opens on the same mode.
        if (ZInput.GetKeyDown(Cfg.ModeKey, false)) s_mode = NextMode(s_mode);
        // The target must be refreshed before the marker is drawn and before a click is handled,
        // because both read s_valid, s_target and s_dir.
        UpdateTarget(p);
        UpdateMarker(p);
        if (ZInput.GetMouseButtonDown(1)) { Cancel(); return; }
        if (ZInput.GetMouseButtonDown(0))
        {
            // The cooldown is checked before the target, so a click during cooldown shows the time
            // left even when no target is hit.
            var cd = CooldownLeft(p, s_mode);
            if (cd > 0f) { Show(Loc.T("$airstrike_cooldown", FormatTime(cd))); return; }
            if (s_valid) Confirm(p);
            else Show(Loc.T("$airstrike_no_target"));
        }
    }

    private static void UpdateTarget(Player p)
    {
        // A mask of zero means the masks are not built yet. They are built once on first use.
        if (s_aimMask == 0)
        {
            s_aimMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small");
            s_groundMask = LayerMask.GetMask("terrain", "piece");
        }
        var cam = GameCamera.instance.transform;
        s_valid = false;
        // The ray goes 30 m beyond the aim distance. The hit distance is then measured from the
        // player, not the camera, in the next check.
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, Cfg.AimDistance + 30f, s_aimMask)) return;
        if (Vector3.Distance(p.transform.position, hit.point) > Cfg.AimDistance) return;    // looking past distance
        // The heading is flattened to the ground plane so the strike runs level.
        var dir = hit.point - p.transform.position;                      // from the player, not the camera
        dir.y = 0f;
        // Within 8 m of the player the player-to-hit vector is too short to give a steady heading.
        if (dir.magnitude < 8f)                                         // target close to the player: take the camera's heading instead
        {
            dir = cam.forward;
            dir.y = 0f;
        }
        if (dir.sqrMagnitude < 0.001f) return;                          // looking straight up or down
        s_target = hit.point;
        s_dir = dir.normalized;
        s_valid = true;
    }

    /// <summary>Ground or building under the point, or the liquid surface above it, lifted a little.</summary>
    private static Vector3 OnGround(Vector3 p)
    {
        // The ray starts 60 m above the point and reaches 200 m down against terrain and pieces
        // only. If nothing is hit, the zone ground height is used.
        if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out var h, 200f, s_groundMask))
            p.y = h.point.y;
        else if (ZoneSystem.instance) p.y = ZoneSystem.instance.GetGroundHeight(p);
        // Over water the point is raised to the liquid surface, so the outline stays visible.
        p.y = Mathf.Max(p.y, Floating.GetLiquidLevel(p, 1f, LiquidType.All));
        return p + Vector3.up * MarkerLift;
    }

    // Splits each edge into ~2 m spans, each rested on the ground.
    private static void AddEdge(Vector3 a, Vector3 b)
    {
        // The edge is split into pieces of about 2 m. For a 5 m edge, ceil(2.5) is 3 pieces,
        // giving points at 0, 1/3 and 2/3. The end point is left out because the next edge starts
        // there.
        var pieces = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / 2f));
        for (var i = 0; i < pieces; i++) s_points.Add(OnGround(Vector3.Lerp(a, b, i / (float)pieces)));
    }

    private static void UpdateMarker(Player p)
    {
        // The marker and its two lines are created on first use. DontDestroyOnLoad keeps them
        // across scene loads, and later they are only shown or hidden.
        if (!s_marker)
        {
            s_marker = new GameObject("AirStrike_Marker");
            UnityEngine.Object.DontDestroyOnLoad(s_marker);
            s_outline = Visuals.NewLine(s_marker.transform, "outline");
            s_arrow = Visuals.NewLine(s_marker.transform, "arrow");
        }
        s_marker.SetActive(s_valid);
        if (!s_valid) return;
        // For a heading of +z this gives +x, the side axis of the rectangle.
        var sideways = Vector3.Cross(Vector3.up, s_dir);                // side vector
        s_points.Clear();
        float half;
        if (s_mode == StrikeMode.Valkyries)
        {
            var radius = Cfg.HeliZone;                                  // full circle
            for (var i = 0; i <= CircleSegments; i++)
            {
                var angle = i * 2f * Mathf.PI / CircleSegments;
                s_points.Add(OnGround(s_target + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius));
            }
            half = radius;
        }
        else
        {
            var napalm = s_mode == StrikeMode.Napalm;               // otherwise the bombs
            // half is half the strike length, and width is half the strike width. For example, a
            // length of 40 and width of 10 give half 20 and width 5, so the rectangle is 40 by 10.
            half = (napalm ? Cfg.NapalmLength : Cfg.BombLength) / 2f;
            var width = (napalm ? Cfg.NapalmWidth : Cfg.BombWidth) / 2f;
            var n1 = s_target - s_dir * half - sideways * width;
            var n2 = s_target + s_dir * half - sideways * width;
            var n3 = s_target + s_dir * half + sideways * width;
            var n4 = s_target - s_dir * half + sideways * width;
            AddEdge(n1, n2); AddEdge(n2, n3); AddEdge(n3, n4); AddEdge(n4, n1);
            // AddEdge leaves out each end point, so the first corner is added again to close the
            // loop.
            s_points.Add(s_points[0]);                                 // back to the start corner
        }
        s_outline.positionCount = s_points.Count;
        s_outline.SetPositions(s_points.ToArray());
        // direction arrow along the strike's path, its head at the far end
        var tip = s_target + s_dir * half * 0.6f;
        // For half 20, the tip is 12 m ahead of the target and size is min(4, 6), which is 4. The
        // barbs are 4 m back and 2.8 m to each side.
        var size = Mathf.Min(4f, half * 0.3f);
        s_points.Clear();
        AddEdge(s_target - s_dir * half * 0.6f, tip);
        s_points.Add(OnGround(tip));
        s_points.Add(OnGround(tip - s_dir * size - sideways * size * 0.7f));
        // The line goes back to the tip between the two barbs, so one line renderer can draw both
        // sides of the head.
        s_points.Add(OnGround(tip));
        s_points.Add(OnGround(tip - s_dir * size + sideways * size * 0.7f));
        s_arrow.positionCount = s_points.Count;
        s_arrow.SetPositions(s_points.ToArray());
        // During cooldown the marker turns grey, while clicking still shows the time left.
        var color = CooldownLeft(p, s_mode) > 0f ? CooldownColor : ModeColor(s_mode);
        foreach (var line in new[] { s_outline, s_arrow })
        {
            line.startColor = color;
            line.endColor = color;
        }
    }

    private static void Confirm(Player p)
    {
        // The command is built from the current target before Cancel clears s_valid.
        var cmd = StrikeData.FromConfig(s_target, s_dir, s_mode, p.GetPlayerName());
        if (ZNet.instance)
            p.m_customData[CooldownKey(s_mode)] = ZNet.instance.GetTimeSeconds().ToString(CultureInfo.InvariantCulture);  // server time
        Cancel();
        Net.Call(cmd);
    }

    /// <summary>Mode and the aiming hint near the top of the screen.</summary>
    public static void OnGUI()
    {
        if (!Active) return;
        if (s_style == null)
            s_style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        // Text scales with screen height from 22 px at 1080. At 720 it is 14.67, rounded to 15.
        s_style.fontSize = Mathf.RoundToInt(22f * Screen.height / 1080f);
        var p = Player.m_localPlayer;
        var cd = p ? CooldownLeft(p, s_mode) : 0f;
        var mode = Loc.T("$airstrike_mode", ModeName(s_mode));
        if (cd > 0f) mode += " — " + Loc.T("$airstrike_mode_cooldown", FormatTime(cd));
        var hint = Loc.T("$airstrike_aim_hint", Cfg.ModeKey.ToString());
        var y = Screen.height * 0.16f;
        var line = s_style.fontSize * 1.6f;
        Label(new Rect(0f, y, Screen.width, line), mode, cd > 0f ? CooldownColor : ModeColor(s_mode));
        Label(new Rect(0f, y + line, Screen.width, line), hint, Color.white);
    }

    private static void Label(Rect r, string text, Color color)
    {
        // A black copy of the label is drawn 2 px down and right as a shadow, then the label is
        // drawn in its colour over it.
        s_style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, s_style);
        s_style.normal.textColor = color;
        GUI.Label(r, text, s_style);
    }
}
