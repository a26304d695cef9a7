/*
 * Plain data holder for a bounty exchange: action, identifiers, reward, success flag, error text,
 * an optional transaction and records.
 */
using System.Collections.Generic;

namespace DraviFen.BodyBounties;

internal sealed class BountyMessage
{
    public string Action = "", Id = "", Port = "", Stone = "", Fingerprint = "", Error = "";
    public int Reward;
    public bool Success;
    public long World;
    public BountyTransaction? Transaction;
    public List<BountyRecord> Records = [];
}
