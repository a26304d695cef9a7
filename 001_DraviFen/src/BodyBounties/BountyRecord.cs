using System;
using System.Collections.Generic;

namespace DraviFen.BodyBounties;

/// <summary>
/// One bounty on one tombstone. Id and Parcel are new unique tokens on construction; a loaded
/// record takes its stored values.
/// </summary>
internal sealed class BountyRecord
{
    public string Id = Guid.NewGuid().ToString("N"), Stone = "", OwnerName = "", Contents = "", Fingerprint = "", Pending = "";
    public string Parcel = Guid.NewGuid().ToString("N");
    public long Owner, TimeOfDeath, PostedUtc, Collector;
    public float X, Y, Z, Weight;
    public int Reward;
    public BountyState State;
    public HashSet<long> Accepted = [];
}
