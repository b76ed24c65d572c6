/*
 * Plain serializable records for map points, cargo, gear and tokens, quotas, draws and prizes.
 * Every list field starts as an empty list, while nested Point and Prize references start null.
 */
using System;
using System.Collections.Generic;
namespace Nagrodomad;

[Serializable]public sealed class Point{public float X,Y,Z,Yaw;public int Flags,Level,Seed;public bool Valid;}
/// <summary>
/// Battery defaults to -1, and the two nullable fields stay null until set, so an unset value
/// differs from zero or false.
/// </summary>
[Serializable]public sealed class Cargo{public string Item="",Prefab="";public int Value,Data;public float Weight,Battery=-1;public int? GiftValue;public bool? LungPowered;}
/// <summary>
/// IsToken is true for both Token and SuperToken.
/// </summary>
[Serializable]public sealed class GearRecord{public int Serial,Quota,Seed,Charges;public GearKind Kind;public TokenStatus Status;public bool Claimed;public Point A,B;public double RiftUntil;public List<string> People=new();public List<Cargo> Cargo=new();
public bool IsToken=>Kind==GearKind.Token||Kind==GearKind.SuperToken;public string External="";}
[Serializable]public sealed class QuotaRecord{public int Cycle,Target,Sold;public bool Normal,Super;public List<string> People=new();}
/// <summary>
/// RewardIds prefers the RewardSerials list. It falls back to RewardSerial when that is positive
/// and otherwise returns an empty array.
/// </summary>
[Serializable]public sealed class DrawRecord{public string Id="";public string Backend="";public int Token,Quota,BaseMoney;public int RewardSerial;public List<int> RewardSerials=new();public int[] RewardIds()=>RewardSerials.Count>0?RewardSerials.ToArray():RewardSerial>0?new[]{RewardSerial}:Array.Empty<int>();public GearKind TokenKind;public List<string> People=new();public Prize Prize;public double Started,IncidentAt;public bool Incident,IncidentHandled,Paid,AwaitingLever;}
[Serializable]public sealed class Prize{public PrizeKind Kind;public int Index,Multiplier;}
