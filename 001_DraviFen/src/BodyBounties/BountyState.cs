/*
 * Lists the lifecycle states a body retrieval bounty record can hold.
 */
namespace DraviFen.BodyBounties
{
    internal enum BountyState { Reserving, Posted, Accepted, Collecting, InTransit, Delivered, Reclaimed, Cancelled, Refunding }
}
