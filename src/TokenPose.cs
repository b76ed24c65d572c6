/*
 * Marks the reward token prefabs, the only items that are posed by their resting rotation and
 * vertical offset from Models.BuildItem rather than by an equipment model.
 */
using UnityEngine;

namespace Nagrodomad;

internal sealed class TokenPose : MonoBehaviour { }
