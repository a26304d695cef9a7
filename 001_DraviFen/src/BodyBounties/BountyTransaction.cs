using System;

namespace DraviFen.BodyBounties;

/// <summary>
/// One coin or item movement of a bounty (reserve, refund, parcel, deliver, reclaim). It stays
/// pending until the client's receipt marks it Completed.
/// </summary>
internal sealed class BountyTransaction
{
    public string Id = Guid.NewGuid().ToString("N"), Bounty = "", Kind = "", Items = "";
    public long Player;
    public int Coins;
    public bool Completed, Failed;
}
