namespace Nagrodomad;

/// <summary>
/// Campaign gear kinds. Values 0..5 index the registered item definitions and Rules.GearNames;
/// CompanyReward marks a delivered parcel item that keeps a campaign serial.
/// </summary>
public enum GearKind { Token, SuperToken, GravityVault, FreightRift, LastShiftKit, OvertimeCore, CompanyReward }

/// <summary>
/// Life of a campaign record: minted tokens wait as PendingSpawn until placed on the counter.
/// </summary>
public enum TokenStatus { Issued, PendingSpawn, Reserved, Consumed, Lost }

public enum PrizeKind { Money, CompanyItem, Unique }
