/*
 * Lets players claim a shrine buff through a two-step RPC exchange. Interact on the local player
 * sends VE_UseShrine with the player id. Only the ZDO owner acts on it: the owner checks the run,
 * the player and the distance, records the use in the ZDO, and answers only the sender with
 * VE_GrantShrine. The receiving client builds or reuses a per-kind EncounterShrineBuff template,
 * fills it from the shrine's ZDO and the run, and adds it to its local player. Hover text reads
 * the same ZDO keys that BuffShrineEvent writes at spawn.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

// A buff shrine: a persistent flame that grants its buff (picked at spawn and carried in
// the object's ZDO) once per player. The granted effect carries its run and stage so it
// expires with the stage.
internal sealed class EncounterBuffShrine : MonoBehaviour, Interactable, Hoverable
{
    internal const string KindKey = "VE_ShrineBuff";
    internal const string DurationKey = "VE_ShrineDuration";
    internal const string StrengthKey = "VE_ShrineStrength";
    private const string UsedPrefix = "VE_ShrineUsed_";

    /// <summary>
    /// One template per buff kind, shared by every shrine in this process; each grant overwrites
    /// its fields before adding it.
    /// </summary>
    private static readonly Dictionary<string, EncounterShrineBuff> templates = [];

    private ZNetView? view;

    private void Awake()
    {
        // The RPCs are registered only when the net view is valid; otherwise the shrine never
        // answers use requests.
        view = GetComponent<ZNetView>();
        if (!view.IsValid())
        {
            return;
        }
        view.Register<long>("VE_UseShrine", Use);
        view.Register("VE_GrantShrine", Grant);
    }

    // Buff kinds already placed by this encounter's shrines in the active room
    internal static HashSet<string> PlacedKinds(RoomRun run) =>
        run.ActiveRoomRecords()
            .Where(record => record.GetString("VE_Encounter", "") == run.RunId)
            .Select(record => record.GetString(KindKey, ""))
            .Where(kind => kind.Length > 0)
            .ToHashSet();

    /// <summary>
    /// Without a valid view the kind is empty, and Name returns it unchanged, so the hover name
    /// reads "Shrine of ".
    /// </summary>
    private string Kind => view != null && view.IsValid()
        ? view.GetZDO().GetString(KindKey, "")
        : "";

    public string GetHoverName() => "Shrine of " + ShrineBuffKinds.Name(Kind);

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        // Before the kind is written, only the name is shown.
        if (!view.IsValid() || Kind.Length == 0)
        {
            return GetHoverName();
        }
        ZDO data = view.GetZDO();
        return GetHoverName() + "\n"
            + ShrineBuffKinds.Description(Kind, data.GetInt(StrengthKey, 0))
            + " for " + data.GetInt(DurationKey, 0).ToString(CultureInfo.InvariantCulture)
            + " seconds\n[<color=yellow><b>$KEY_Use</b></color>] Receive the buff "
            + "(once per player)";
    }

    /// <summary>
    /// Items cannot be used on a shrine.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold-interactions and anyone but the local player are ignored; the cast to Player below
        // works because user has just been compared with the local Player.
        if (hold || user != Player.m_localPlayer || !view.IsValid())
        {
            return false;
        }
        // Sends the request with the player's id; only the owner's instance acts on it in Use.
        view.InvokeRPC("VE_UseShrine", ((Player)user).GetPlayerID());
        return true;
    }

    private void Use(long sender, long playerId)
    {
        // Only the owner decides, so the used flag is written by a single peer.
        if (!view.IsOwner())
        {
            return;
        }
        ZDO data = view.GetZDO();
        RoomRun? run = EncounterIdentity.LoadedOwner(data);
        Player? player = Player.GetPlayer(playerId);
        // The sender must own the named player's ZDO, so one client cannot claim for another
        // player's id; the player must also be a participant, alive, inside the active room,
        // within 5 units and not already recorded.
        if (run == null || run.State != RoomState.Active || player == null
            || player.IsDead()
            || player.GetComponent<ZNetView>().GetZDO().GetOwner() != sender
            || !run.IsParticipant(playerId)
            || !run.ContainsActiveRoom(player.transform.position)
            || Vector3.Distance(player.transform.position, transform.position) > 5f
            || data.GetBool(UsedPrefix + playerId, false))
        {
            return;
        }
        // The flag, for example "VE_ShrineUsed_" plus the player id, is set before the reply, so a
        // repeat request from that player fails the check above.
        data.Set(UsedPrefix + playerId, true);
        // The reply goes only to the requesting peer.
        view.InvokeRPC(sender, "VE_GrantShrine");
    }

    private void Grant(long sender)
    {
        // A grant counts only when it comes from the shrine's current owner, so VE_GrantShrine
        // from any other peer is ignored.
        if (!view.IsValid() || sender != view.GetZDO().GetOwner()
            || Player.m_localPlayer == null)
        {
            return;
        }
        ZDO data = view.GetZDO();
        RoomRun? run = EncounterIdentity.LoadedOwner(data);
        if (run == null
            || !run.ContainsActiveRoom(Player.m_localPlayer.transform.position))
        {
            return;
        }
        string kind = data.GetString(KindKey, "");
        // Unknown kinds stop here, before Description, which throws on them, is called.
        if (!ShrineBuffKinds.All.Contains(kind))
        {
            return;
        }

        // The first grant of a kind creates its template, named through EffectName and using the
        // SurtlingCore icon.
        if (!templates.TryGetValue(kind, out EncounterShrineBuff effect))
        {
            effect = ScriptableObject.CreateInstance<EncounterShrineBuff>();
            effect.name = EncounterShrineBuff.EffectName(kind);
            effect.m_name = "Shrine of " + ShrineBuffKinds.Name(kind);
            effect.m_icon = ObjectDB.instance.GetItemPrefab("SurtlingCore")
                .GetComponent<ItemDrop>().m_itemData.GetIcon();
            templates.Add(kind, effect);
        }
        // Because the template is shared, every grant refreshes its fields: duration in seconds,
        // and strength converted from percent, so 25 becomes 0.25.
        effect.m_ttl = data.GetInt(DurationKey, 0);
        effect.Kind = kind;
        effect.Strength = data.GetInt(StrengthKey, 0) / 100f;
        effect.m_tooltip =
            ShrineBuffKinds.Description(kind, data.GetInt(StrengthKey, 0));
        effect.RunId = run.RunId;
        effect.Stage = run.RoomIndex;
        ShrineBuffKinds.Apply(effect, kind, effect.Strength);

        // A fresh grant replaces this player's own copy of the same buff and restarts its
        // clock
        Player.m_localPlayer.GetSEMan()
            .RemoveStatusEffect(effect.NameHash(), true);
        Player.m_localPlayer.GetSEMan()
            .AddStatusEffect(effect, false, 0, 0f, -1);
    }
}
