namespace ValheimEndgame
{
    /// <summary>
    /// Declaration order sets the values, Idle 0 to Cleanup 8. Reordering shifts any stored number.
    /// </summary>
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
        Cleanup,
    }

    internal enum RoomPortalRole
    {
        Entry,
        Return,
        Advance,
        Shared,
    }
}
