/*
 * A screen tint shown to the local player while the Overtime Core holds time still. NagroPlugin
 * creates it the first time time is locked, ticks it every late update and clears it when the
 * freeze ends or the round goes away.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Nagrodomad;

internal sealed class TimeLockOverlay : MonoBehaviour
{
    Image tint;

    internal static TimeLockOverlay Create(Transform parent)
    {
        var holder = new GameObject("Overtime Core time lock");
        holder.transform.SetParent(parent, false);
        var overlay = holder.AddComponent<TimeLockOverlay>();
        overlay.tint = holder.AddComponent<Image>();
        overlay.tint.enabled = false;
        return overlay;
    }

    /// <summary>
    /// While locked the cold tint breathes slowly between alpha .1 and .18.
    /// </summary>
    internal void Tick(bool locked, double now)
    {
        tint.enabled = locked;
        if (locked) tint.color = new Color(.45f, .7f, 1f, .14f + .04f * Mathf.Sin((float)now * 2.4f));
    }

    internal void Clear() => tint.enabled = false;
}
