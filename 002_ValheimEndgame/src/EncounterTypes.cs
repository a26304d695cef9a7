/*
 * Declares the states a room moves through and the roles a room portal can play.
 */
namespace ValheimEndgame
{
    public enum RoomState
    {
        Idle,
        Open,
        Starting,
        Active,
        Complete,
        Failed,
        Recovery,
        Closing,
    }

    internal enum RoomPortalRole
    {
        Entry,
        Return,
        Advance,
        Shared,
    }
}
