/*
 * Draws and drives one end of a paired Freight Rift. The constructor builds a frame, membrane,
 * crack and swirl lines, two status labels and an interact trigger under one root. SetLink records
 * whether the pair is linked and when the link expires. Follow, called repeatedly, repositions the
 * root at the resolved anchor and animates every part from that state. Using the trigger sends a
 * gate request, and Dispose destroys the root.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Nagrodomad;

internal sealed class PortalView : System.IDisposable
{
    internal Point Anchor;
    readonly NagroPlugin plugin;
    readonly GameObject root, rim, membrane;
    readonly InteractTrigger trigger;
    readonly Material closedSkin, openSkin;
    readonly LineRenderer[] cracks = new LineRenderer[2], swirls = new LineRenderer[6];
    readonly TextMesh[] labels = new TextMesh[2];
    /// <summary>
    /// until is measured on plugin.Now's clock, while openedAt uses unscaled time and drives only
    /// the opening animation.
    /// </summary>
    bool linked; double until; float openedAt;
    internal bool IsOpen => linked && until > plugin.Now;

    internal PortalView(NagroPlugin plugin, int serial, int side, Point point)
    {
        this.plugin = plugin; Anchor = point;
        root = new GameObject("Freight Rift " + serial + " " + side);
        var ink = PrizeSymbols.Ink("Rift edge", new Color(0.18f, 0.76f, 1f));
        closedSkin = PrizeSymbols.Ink("Rift closed", new Color(0.015f, 0.025f, 0.035f));
        openSkin = PrizeSymbols.Ink("Rift interior", new Color(0.025f, 0.035f, 0.1f));
        rim = new GameObject("Rift frame"); rim.transform.SetParent(root.transform, false);
        rim.transform.localPosition = new Vector3(0, 1.08f, 0);
        // Two sector frames stand back to back, ±.028 apart in Z, with the back one turned 180
        // degrees so the edge shows from both sides.
        foreach (int side_ in new[] { -1, 1 }) { var frame = PrizeSymbols.Sector(rim.transform, "Energy edge", .54f, .6f, ink);
            frame.transform.localPosition = Vector3.forward * side_ * .028f;
            frame.transform.localRotation = Quaternion.Euler(0, side_ == 1 ? 0 : 180, 0); }
        membrane = Models.Part(root.transform, "Rift membrane", PrimitiveType.Sphere, new Vector3(0, 1.08f, 0), new Vector3(.06f, 1.72f, .025f), closedSkin).gameObject;
        for (int side_ = 0; side_ < 2; side_++)
        {
            float z = side_ == 0 ? .05f : -.05f;
            cracks[side_] = Line("Closed fracture", 11, .025f, ink);
            for (int i = 0; i < 3; i++) swirls[side_ * 3 + i] = Line("Open rift current", 25, .018f, ink);
            labels[side_] = Models.Text(root.transform, "Rift status", "UNPAIRED", new Vector3(0, 2.18f, z), .025f, new Color(.48f, .88f, 1f));
            // The label for side 0 keeps Text's default rotation and side 1 is reset, so each
            // label reads from its own face.
            if (side_ == 1) labels[side_].transform.localRotation = Quaternion.identity;
        }
        trigger = MachineWorld.Interaction(root.transform, "Use portal", new Vector3(0, 1f, 0), new Vector3(1.1f, 1.9f, .55f), .3f);
        trigger.hoverTip = "Use Freight Rift : [E]"; trigger.holdTip = "Travelling..."; trigger.disabledHoverTip = "Place the second rift to open this passage";
        trigger.onInteract.AddListener((player) => { if (player == NagroPlugin.Local) plugin.Send(new Request { Op = "gate", Serial = serial, Side = side }); });
        Follow();
    }

    LineRenderer Line(string name, int count, float width, Material material)
    {
        var go = new GameObject(name); go.transform.SetParent(root.transform, false);
        var line = go.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.positionCount = count; line.widthMultiplier = width;
        line.sharedMaterial = material; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        return line;
    }

    internal void SetLink(bool value, double expires)
    {
        // openedAt resets only on the change to linked, so repeated SetLink calls don't restart
        // the animation.
        if (value && !linked) openedAt = Time.unscaledTime;
        linked = value; until = expires;
    }

    internal void Follow()
    {
        if (!root || Anchor == null) return;
        bool open = IsOpen;
        // A linked pair whose time has run out hides completely, while an unlinked rift still
        // shows closed.
        if (linked && !open) { root.SetActive(false); return; }
        root.SetActive(true);
        var resolved = plugin.Resolve(Anchor);
        root.transform.SetPositionAndRotation(NagroPlugin.V(resolved), Quaternion.Euler(0, resolved.Yaw, 0));
        // Eases from 0 to 1 over .6 s. The trigger unlocks past phase .6, about .34 s after
        // opening.
        float phase = open ? Mathf.SmoothStep(0, 1, (Time.unscaledTime - openedAt) / .6f) : 0;
        rim.transform.localScale = new Vector3(Mathf.Lerp(.16f, 1f, phase), 1.6f, 1f);
        membrane.transform.localScale = new Vector3(Mathf.Lerp(.06f, 1.04f, phase), 1.72f, .025f);
        membrane.GetComponent<MeshRenderer>().sharedMaterial = open ? openSkin : closedSkin;
        trigger.interactable = open && phase > .6f;
        var camera = NagroPlugin.Local ? NagroPlugin.Local.gameplayCamera : Camera.main;
        // A camera behind the root (negative local z) shows label 1, otherwise label 0.
        int facing = camera && root.transform.InverseTransformPoint(camera.transform.position).z < 0 ? 1 : 0;
        for (int i = 0; i < labels.Length; i++)
        {
            labels[i].gameObject.SetActive(i == facing);
            // Rounds up, so 4.2 s left reads 5s.
            labels[i].text = open ? "OPEN / " + Mathf.CeilToInt((float)(until - plugin.Now)) + "s" : "PLACE SECOND RIFT";
        }
        for (int side = 0; side < 2; side++)
        {
            float z = side == 0 ? .05f : -.05f;
            cracks[side].gameObject.SetActive(!open || phase < .4f);
            // Eleven points rise from y .27 to 1.87 in .16 steps and sway up to .035 in x.
            for (int p = 0; p < 11; p++) cracks[side].SetPosition(p, new Vector3(Mathf.Sin(p * 2.3f + Time.unscaledTime * 2) * .035f, .27f + p * .16f, z));
            for (int arm = 0; arm < 3; arm++)
            {
                var line = swirls[side * 3 + arm];
                line.gameObject.SetActive(open);
                for (int p = 0; p < 25; p++)
                {
                    // Three arms start 120 degrees apart, each one full turn with radius growing
                    // from .04 to .5. X scales by phase, so the spiral widens as the rift opens.
                    float t = p / 24f; float angle = arm * Mathf.PI * 2 / 3 + t * Mathf.PI * 2 - Time.unscaledTime * 1.5f;
                    float r = .04f + t * .46f;
                    line.SetPosition(p, new Vector3(Mathf.Cos(angle) * r * phase, 1.08f + Mathf.Sin(angle) * r * 1.6f, z));
                }
            }
        }
    }
    public void Dispose() { if (root) Object.Destroy(root); }
}
