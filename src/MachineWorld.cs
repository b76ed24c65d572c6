/*
 * The Prize-O-Matic standing in the company building. The host places it beside the sale desk;
 * clients build it at the point the host's snapshot gives. It owns the cabinet, its sounds and
 * its presentation, and two hold triggers: the token slot sends "hold" then "insert", the lever
 * "lever-hold" then "pull", and letting either go early sends "hold-cancel". Animate turns each
 * snapshot into the draw's motion: the coin waits in the slot until the lever is pulled, the drum
 * spins down onto the winning field by 6.8 s, and the hatch opens when the prize is paid at 9 s,
 * more slowly for unique equipment when the unique presentation is on.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nagrodomad;

internal sealed class MachineWorld : IDisposable
{
    /// <summary>
    /// Seconds after the pull: the drum stops, the prize is paid.
    /// </summary>
    internal const double RevealAt = 6.8, PayAt = 9;
    readonly NagroPlugin plugin;
    readonly MachineCabinet cabinet;
    readonly MachineAudio sound;
    readonly MachinePresentation presentation;
    readonly InteractTrigger slot, lever;
    internal readonly GameObject Root;
    internal readonly Scene Scene;
    string inserted, pulled, revealed;

    internal bool Alive => Root;
    internal Vector3 Position => Root.transform.position;
    internal float Yaw => Root.transform.eulerAngles.y;
    internal Vector3 InteractionPoint => Root.transform.TransformPoint(new Vector3(MachineCabinet.Center, 1.1f, .6f));
    internal Vector3 LeverPoint => Root.transform.TransformPoint(MachineCabinet.LeverPivot);
    /// <summary>
    /// On the floor in front of the reward hatch.
    /// </summary>
    internal Vector3 RewardPoint => Root.transform.TransformPoint(new Vector3(MachineCabinet.Center, .05f, 1.1f));

    /// <summary>
    /// The host stands the machine 3.2 m to the desk's right, facing the same way, on the floor
    /// found below that point when there is one.
    /// </summary>
    internal MachineWorld(NagroPlugin plugin, DepositItemsDesk desk) : this(plugin, Floor(desk), desk.gameObject.scene) { }

    internal MachineWorld(NagroPlugin plugin, Point machine) : this(plugin, machine, SceneManager.GetSceneByName("CompanyBuilding")) { }

    MachineWorld(NagroPlugin plugin, Point at, Scene scene)
    {
        this.plugin = plugin;
        Scene = scene;
        Root = new GameObject("Prize-O-Matic");
        SceneManager.MoveGameObjectToScene(Root, scene);
        Root.transform.SetPositionAndRotation(NagroPlugin.V(at), Quaternion.Euler(0, at.Yaw, 0));
        var body = Root.AddComponent<BoxCollider>();
        body.center = new Vector3(MachineCabinet.Center, MachineCabinet.Height * .5f, 0);
        body.size = new Vector3(MachineCabinet.Width, MachineCabinet.Height, 1.1f);
        cabinet = new MachineCabinet(Root.transform);
        sound = new MachineAudio(Root);
        presentation = new MachinePresentation(Root.transform, plugin, sound, cabinet);
        slot = Interaction(Root.transform, "Insert token : [Hold E]", new Vector3(MachineCabinet.Center, 1.1f, .6f), new Vector3(.5f, .4f, .3f), .7f);
        slot.disabledHoverTip = "Collect the previous reward first.";
        slot.onInteractEarly.AddListener(_ => plugin.Send(new Request { Op = "hold" }));
        slot.onInteract.AddListener(player => plugin.Send(new Request { Op = "insert", Object = player && player.currentlyHeldObjectServer ? player.currentlyHeldObjectServer.NetworkObjectId : 0 }));
        slot.onStopInteract.AddListener(_ => plugin.Send(new Request { Op = "hold-cancel" }));
        lever = Interaction(Root.transform, "Pull lever : [Hold E]", MachineCabinet.LeverPivot + Vector3.up * .3f, new Vector3(.3f, .7f, .4f), .5f);
        lever.disabledHoverTip = "Insert a token first.";
        lever.onInteractEarly.AddListener(_ => plugin.Send(new Request { Op = "lever-hold" }));
        lever.onInteract.AddListener(_ => plugin.Send(new Request { Op = "pull" }));
        lever.onStopInteract.AddListener(_ => plugin.Send(new Request { Op = "hold-cancel" }));
    }

    static Point Floor(DepositItemsDesk desk)
    {
        var position = desk.transform.position + desk.transform.right * 3.2f;
        if (Physics.Raycast(position + Vector3.up * 1.5f, Vector3.down, out var hit, 4, NagroPlugin.Round ? NagroPlugin.Round.collidersAndRoomMaskAndDefault : -1, QueryTriggerInteraction.Ignore))
            position = hit.point;
        return NagroPlugin.P(position, desk.transform.eulerAngles.y);
    }

    /// <summary>
    /// A hold trigger on the interactable layer, sized and placed in the parent's space.
    /// </summary>
    internal static InteractTrigger Interaction(Transform parent, string name, Vector3 position, Vector3 size, float holdTime)
    {
        var holder = new GameObject(name) { layer = LayerMask.NameToLayer("InteractableObject"), tag = "InteractTrigger" };
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = position;
        var box = holder.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = size;
        var trigger = holder.AddComponent<InteractTrigger>();
        trigger.hoverTip = name;
        trigger.holdTip = name;
        trigger.holdInteraction = true;
        trigger.timeToHold = holdTime;
        return trigger;
    }

    internal void Cue(string text, string key, double at) => presentation.Cue(text, key, at);

    internal void Animate(Snapshot snapshot, double now)
    {
        if (!Alive) return;
        var draw = snapshot?.Draw;
        float volume = plugin.SoundVolume;
        double age = draw == null ? 0 : now - draw.Started;
        bool waiting = draw is { AwaitingLever: true }, spinning = draw != null && !waiting && age < RevealAt, reveal = draw != null && !waiting && !spinning;
        int winner = draw == null ? 0 : MachineCabinet.Winner(draw);
        bool unique = draw?.Prize?.Kind == PrizeKind.Unique;
        slot.interactable = draw == null;
        lever.interactable = waiting;
        if (draw != null && inserted != draw.Id) { inserted = draw.Id; sound.Play(sound.Coin, volume); }
        if (draw != null && !waiting && pulled != draw.Id)
        {
            pulled = draw.Id;
            if (age < RevealAt) { sound.Play(sound.Pull, volume); sound.Motor.volume = volume; sound.Motor.Play(); }
        }
        if (reveal && revealed != draw.Id)
        {
            revealed = draw.Id;
            sound.Motor.Stop();
            if (age < PayAt) sound.Play(unique && NagroLoader.UniquePresentation.Value ? sound.Approval : sound.Win, volume);
        }
        if (draw == null) sound.Motor.Stop();
        // The drum eases out of twelve turns onto the winner, whose field sits 45 degrees per index
        // from the top.
        float spin = spinning ? 1 - Mathf.Pow(1 - (float)(age / RevealAt), 3) : 1;
        cabinet.Drum.localRotation = Quaternion.Euler(0, 0, draw == null || waiting ? 0 : (winner * 45 + 360 * 12) * spin);
        cabinet.Lever.localRotation = Quaternion.Euler(!waiting && draw != null && age < .6 ? Mathf.Sin((float)(age / .6) * Mathf.PI) * 55 : 0, 0, 0);
        cabinet.Coin.gameObject.SetActive(waiting);
        float hatchTime = unique && NagroLoader.UniquePresentation.Value ? 1.6f : .45f;
        float open = draw != null && draw.Paid ? Mathf.Clamp01((float)(age - PayAt) / hatchTime) : 0;
        cabinet.Hatch.localRotation = Quaternion.Euler(-100 * open, 0, 0);
        cabinet.Screen.text = draw == null ? "INSERT TOKEN" : waiting ? "PULL LEVER" : spinning ? "DRAWING..." : plugin.PrizeLabel(draw).ToUpperInvariant();
        cabinet.State(draw?.TokenKind == GearKind.SuperToken, waiting, spinning, reveal, winner, now);
        if (reveal && unique) cabinet.UniqueGlow((float)age);
        presentation.Tick(snapshot, now);
    }

    public void Dispose()
    {
        presentation.Dispose();
        sound.Dispose();
        cabinet.Dispose();
        if (Root) UnityEngine.Object.Destroy(Root);
    }
}
