/*
 * Serializable records for saved gear, quotas and prize draws, and for the requests, snapshots and
 * events sent between machines. Request, Snapshot and NetEvent carry a Protocol field that
 * defaults to 1. Points hold a position with yaw plus level and seed fields, and mark the machine
 * and both rift ends.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Nagrodomad;

[Serializable] public sealed class Point
{
    public float X, Y, Z, Yaw; public int Flags; public int Level, Seed; public bool Valid;
}
[Serializable] public sealed class Cargo
{
    public string Item = "", Prefab = ""; public int Value, Data; public float Weight;
    /// <summary>
    /// Nullable, so "not set" stays distinct from false or zero.
    /// </summary>
    public int? GiftValue; public bool? LungPowered;
    /// <summary>
    /// Defaults to -1 rather than 0.
    /// </summary>
    public float Battery = -1;
}
[Serializable] public sealed class GearRecord
{
    public int Serial, Cycle, Quota, Seed, Charges; public GearKind Kind; public TokenStatus Status; public bool Claimed;
    /// <summary>
    /// Derived from Kind and has no setter.
    /// </summary>
    public bool IsToken => Kind is GearKind.Token or GearKind.SuperToken;
    /// <summary>
    /// A and B are the two rift ends, and RiftUntil holds that gear's rift expiry.
    /// </summary>
    public Point A, B; public double RiftUntil;
    public bool Open = true;
    public string RewardId = "";
    /// <summary>
    /// Lists start empty rather than null, so new records can be appended to at once.
    /// </summary>
    public string External = ""; public List<string> People = new();
    public List<Cargo> Cargo = new();
}
[Serializable] public sealed class QuotaRecord { public int Cycle, Target, Sold; public bool Normal, Super; public List<string> People = new(); }
[Serializable] public sealed class Prize { public PrizeKind Kind; public int Index; public int Multiplier; }
[Serializable] public sealed class DrawRecord
{
    public int Token, Quota, BaseMoney, RewardSerial; public string Id = "", Backend = ""; public GearKind TokenKind;
    public Prize Prize; public List<string> People = new(); public double Started, IncidentAt;
    public bool Incident, IncidentHandled, Paid, AwaitingLever;
}
[Serializable] internal sealed class Request { public int Protocol = 1; public string Op = "", Identity = ""; public int Serial, Side; public ulong Object; public bool Release; }
[Serializable] internal sealed class GearState
{
    public ulong Object;
    /// <summary>
    /// Kind is a plain int here, whereas GearRecord uses GearKind.
    /// </summary>
    public int Serial, Kind;
    public bool Ship, Elevator, Inside;
    public float Weight;
}
[Serializable] internal sealed class RiftState { public int Serial; public Point A, B; public double Until; }
[Serializable] internal sealed class Snapshot
{
    public int Protocol = 1;
    public long Revision; public string Campaign = "", Day = ""; public bool Company; public Point Machine;
    public List<GearState> Gear = new(); public List<RiftState> Rifts = new();
    public DrawRecord Draw; public double FreezeUntil;
    public List<ValueState> Values = new();
}
[Serializable] internal sealed class NetEvent { public int Protocol = 1; public string Op = "", Text = ""; public int Slot, Serial; public ulong Player, Object; public float Weight; public Point Point; }
[Serializable] internal sealed class ValueState { public ulong Object; public int Value; public Cargo State; }
