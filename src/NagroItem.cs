/*
 * Marks a grabbable as a numbered reward item, and on the server registers its GrabbableObject
 * under that serial in the plugin's live table.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace Nagrodomad;

public sealed class NagroItem : MonoBehaviour
{
    public GearKind Kind; public int Serial; public float Weight = 1;
    internal GrabbableObject Prop;
    void Awake() { gameObject.hideFlags = HideFlags.None; Prop = GetComponent<GrabbableObject>(); }
    void Start() { if (Prop && Serial > 0 && NagroPlugin.Instance && NagroPlugin.Instance.Server) NagroPlugin.Instance.live[Serial] = Prop; }
}
