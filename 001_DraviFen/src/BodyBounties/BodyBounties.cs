/*
 * Ties bounty status to tombstone objects in the world. TombstoneBounty attaches to a tombstone,
 * registers two routed RPCs, and gives each of its colliders a TombstoneBountyInteraction so hover
 * and use pass through bounty checks first. Each started instance sits in a static set that the
 * static helpers RefreshLoaded, OnPlayerJoined and ApplyStatus walk to update lock and light
 * state. The server reads its own record in Start, while a client sends a stoneLoaded request and
 * stays not Ready until ApplyStatus runs. Lock and unlock act only on the peer that owns the stone
 * and only for server senders, and a consumed stone has its inventory emptied and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DraviFen.BodyBounties
{
    public sealed class TombstoneBounty : MonoBehaviour
    {
        /// <summary>
        /// Routed RPC names; a peer that registered a different string will not receive these
        /// calls.
        /// </summary>
        private const string LockRpc = "Braterel_BountyLock_v1";
        private const string UnlockRpc = "Braterel_BountyUnlock_v1";
        /// <summary>
        /// Every started instance with a valid view, kept static so server status can be matched to
        /// a stone by ZDO id; loops still skip destroyed (null) entries.
        /// </summary>
        private static readonly HashSet<TombstoneBounty> Loaded = new();
        private ZNetView _view;
        private Container _container;
        internal TombStone Stone;
        private GameObject _glow;
        /// <summary>
        /// Ready means a status is known (read on the server or received via ApplyStatus); Locked
        /// blocks opening and item use while a transaction holds the stone.
        /// </summary>
        internal bool Locked, Ready;
        /// <summary>
        /// Id of the bounty holding the lock, "consumed" once emptied, or empty when free; any
        /// non-empty value keeps Locked true through Refresh.
        /// </summary>
        private string _lockBounty = "";

        private void Awake()
        {
            _view = GetComponent<ZNetView>(); _container = GetComponent<Container>(); Stone = GetComponent<TombStone>();
            // Without a valid network view no RPCs or interaction wrappers are set up, and Start
            // returns early as well.
            if (_view == null || !_view.IsValid()) return;
            _view.Register<string, string>(LockRpc, OnLock);
            _view.Register<bool>(UnlockRpc, OnUnlock);
            // Includes inactive colliders. A collider on the root object itself is copied onto a
            // new child and the original destroyed, so the wrapper sits on its own object rather
            // than beside the root's TombStone.
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                GameObject go = c.gameObject;
                if (go == gameObject)
                {
                    go = new GameObject("BountyInteraction") { layer = gameObject.layer };
                    go.transform.SetParent(transform, false);
                    // Only box, capsule, sphere and mesh colliders are copied; any other type
                    // discards the half-built child and throws.
                    Collider clone;
                    if (c is BoxCollider box)
                    {
                        BoxCollider b = go.AddComponent<BoxCollider>();
                        b.center = box.center; b.size = box.size;
                        clone = b;
                    }
                    else if (c is CapsuleCollider capsule)
                    {
                        CapsuleCollider b = go.AddComponent<CapsuleCollider>();
                        b.center = capsule.center; b.radius = capsule.radius; b.height = capsule.height; b.direction = capsule.direction;
                        clone = b;
                    }
                    else if (c is SphereCollider sphere)
                    {
                        SphereCollider b = go.AddComponent<SphereCollider>();
                        b.center = sphere.center; b.radius = sphere.radius;
                        clone = b;
                    }
                    else if (c is MeshCollider mesh)
                    {
                        MeshCollider b = go.AddComponent<MeshCollider>();
                        b.sharedMesh = mesh.sharedMesh; b.convex = mesh.convex;
                        clone = b;
                    }
                    else
                    {
                        Destroy(go);
                        throw new InvalidOperationException("Unsupported tombstone collider: " + c.GetType().Name);
                    }
                    // Material, trigger flag and enabled state carry over; the original is
                    // disabled at once because Destroy only takes effect at the end of the frame.
                    clone.sharedMaterial = c.sharedMaterial;
                    clone.isTrigger = c.isTrigger;
                    clone.enabled = c.enabled;
                    c.enabled = false; Destroy(c);
                }
                // Keeps a single wrapper per collider object, each pointing back to this bounty.
                if (go.GetComponent<TombstoneBountyInteraction>() == null) go.AddComponent<TombstoneBountyInteraction>().Bounty = this;
            }
        }
        private void Start()
        {
            if (_view == null || !_view.IsValid()) return;
            // Ready is reset so interaction stays blocked until the status is known.
            Loaded.Add(this); Ready = false;
            // Refresh uses whatever client records already exist; the inventory hook lets an owner
            // emptying their own grave report recovery.
            Refresh(); _container.GetInventory().m_onChanged += OnInventoryChanged;
            if (ZNet.instance.IsServer())
            {
                BountyRecord r = BountyService.ServerRecord(_view.GetZDO().m_uid.ToString());
                // On the server any record state from Collecting onward locks the stone.
                Ready = true; Locked = r != null && r.State is BountyState.Collecting or BountyState.InTransit or BountyState.Delivered or BountyState.Reclaimed;
                // Only the owning peer writes the inventory: for InTransit, Delivered or Reclaimed
                // the stone is emptied and saved, while Collecting keeps its items locked in
                // place.
                if (Locked && r.State != BountyState.Collecting && _view.IsOwner()) { _container.GetInventory().RemoveAll(); _container.Save(); }
            }
            else BountyService.Request(new BountyMessage { Action = "stoneLoaded", Stone = _view.GetZDO().m_uid.ToString() });
        }
        private void OnInventoryChanged()
        {
            // Reports only when the stone is unlocked, completely empty and the local player is
            // its recorded owner; e.g. the owner taking the last item sends one ownerRecovered.
            if (Locked || Player.m_localPlayer == null || !_view.IsValid() || _container.GetInventory().NrOfItems() != 0) return;
            if (_view.GetZDO().GetLong(ZDOVars.s_owner, 0L) != Player.m_localPlayer.GetPlayerID()) return;
            BountyService.Request(new BountyMessage { Action = "ownerRecovered", Stone = _view.GetZDO().m_uid.ToString() });
        }
        /// <summary>
        /// First client-side record for this stone's ZDO id that is not Cancelled, or null when
        /// there is none or the view is invalid.
        /// </summary>
        internal BountyRecord Record => _view == null || !_view.IsValid() ? null : BountyService.ClientRecords.Values.FirstOrDefault(bounty => bounty.Stone == _view.GetZDO().m_uid.ToString() && bounty.State != BountyState.Cancelled);
        private void Refresh()
        {
            BountyRecord r = Record;
            // The orange light marks stones with an open bounty (Posted or Accepted); it is
            // created once, then only toggled.
            bool show = r != null && r.State is BountyState.Posted or BountyState.Accepted;
            if (show && _glow == null)
            {
                _glow = new GameObject("BountyLight");
                _glow.transform.SetParent(transform, false); _glow.transform.localPosition = Vector3.up;
                Light light = _glow.AddComponent<Light>();
                light.color = new Color(1f, 0.65f, 0.15f); light.range = 3f; light.intensity = 1.5f;
            }
            if (_glow != null) _glow.SetActive(show);
            // Recomputed from the local lock id and the record; while _lockBounty is non-empty the
            // stone stays locked whatever the record says.
            Locked = _lockBounty != "" || r != null && r.State is BountyState.Collecting or BountyState.InTransit or BountyState.Delivered or BountyState.Reclaimed;
        }
        /// <summary>
        /// Re-evaluates light and lock on each loaded stone from the current client records.
        /// </summary>
        internal static void RefreshLoaded() { foreach (TombstoneBounty bounty in Loaded) if (bounty != null) bounty.Refresh(); }
        /// <summary>
        /// Sends a fresh stoneLoaded request for each loaded stone with a valid view.
        /// </summary>
        internal static void OnPlayerJoined() { foreach (TombstoneBounty bounty in Loaded) if (bounty != null && bounty._view.IsValid()) BountyService.Request(new BountyMessage { Action = "stoneLoaded", Stone = bounty._view.GetZDO().m_uid.ToString() }); }
        /// <summary>
        /// True for a bounty stone whose status is unknown or locked; false for containers without
        /// TombstoneBounty.
        /// </summary>
        internal static bool Blocks(Container container) { TombstoneBounty bounty = container.GetComponent<TombstoneBounty>(); return bounty != null && (!bounty.Ready || bounty.Locked); }
        /// <summary>
        /// Consumed implies locked and pins _lockBounty to "consumed", so later Refresh calls keep
        /// the stone locked; only the owning peer clears the items.
        /// </summary>
        internal static void ApplyStatus(string stone, bool locked, bool consumed)
        {
            foreach (TombstoneBounty bounty in Loaded)
            {
                if (bounty != null && bounty._view.IsValid() && bounty._view.GetZDO().m_uid.ToString() == stone)
                {
                    bounty.Locked = locked || consumed; if (consumed) bounty._lockBounty = "consumed"; bounty.Ready = true;
                    if (consumed && bounty._view.IsOwner()) { bounty._container.GetInventory().RemoveAll(); bounty._container.Save(); }
                    bounty.Refresh();
                }
            }
        }
        /// <summary>
        /// Both RPCs are routed to the peer that currently owns the stone's ZDO, the only one whose
        /// handlers act.
        /// </summary>
        internal static void RequestLock(ZDO stone, string bounty, string fingerprint) => ZRoutedRpc.instance.InvokeRoutedRPC(stone.GetOwner(), stone.m_uid, LockRpc, bounty, fingerprint);
        internal static void ReleaseLock(ZDO stone, bool consume) => ZRoutedRpc.instance.InvokeRoutedRPC(stone.GetOwner(), stone.m_uid, UnlockRpc, consume);
        private void OnLock(long sender, string bounty, string fingerprint)
        {
            if (!BountyService.FromServer(sender) || !_view.IsOwner()) return;
            string contents = BountyService.Contents(_view.GetZDO());
            // Grants the lock only if the container is not in use, holds items, its contents hash
            // equals the server's fingerprint, and it is free or already held by this same bounty,
            // so a repeat request for that bounty succeeds again.
            bool ok = !_container.IsInUse() && contents.Length > 0 && BountyInventory.Hash(contents) == fingerprint && (!Locked || _lockBounty == bounty || _lockBounty == "");
            if (ok) { Locked = true; _lockBounty = bounty; }
            // The reply carries the actual contents hash whether or not the lock was granted.
            BountyService.Request(new BountyMessage { Action = "stoneReady", Id = bounty, Success = ok, Fingerprint = BountyInventory.Hash(contents) });
        }
        private void OnUnlock(long sender, bool consume)
        {
            // Ignored unless the sender is the server and this peer owns the stone.
            if (!BountyService.FromServer(sender) || !_view.IsOwner()) return;
            if (consume) { _container.GetInventory().RemoveAll(); _container.Save(); }
            // Unlock without consume frees the stone; consume leaves it locked as "consumed".
            Locked = consume; _lockBounty = consume ? "consumed" : "";
        }
        /// <summary>
        /// Unhooks the inventory callback so the destroyed instance is no longer invoked.
        /// </summary>
        private void OnDestroy() { Loaded.Remove(this); if (_container != null) _container.GetInventory().m_onChanged -= OnInventoryChanged; }
    }

    /// <summary>
    /// Routes hover and use for a bounty stone: other players see bounty text or a pending message,
    /// while the bounty owner, or anyone when there is no bounty, gets the normal tombstone
    /// behaviour.
    /// </summary>
    public sealed class TombstoneBountyInteraction : MonoBehaviour, Interactable, Hoverable
    {
        internal TombstoneBounty Bounty;
        /// <summary>
        /// Time.time before which another status request is suppressed.
        /// </summary>
        private float _nextStatusRequest;

        public float GetHoverOffset() { return Bounty.Stone.GetHoverOffset(); }
        public string GetHoverName() { return Bounty.Stone.GetHoverName(); }
        private void RequestStatus()
        {
            // Throttles stoneLoaded requests from this wrapper to one per two seconds.
            if (Time.time < _nextStatusRequest) return;
            _nextStatusRequest = Time.time + 2f;
            BountyService.Request(new BountyMessage { Action = "stoneLoaded", Stone = Bounty.GetComponent<ZNetView>().GetZDO().m_uid.ToString() });
        }
        public string GetHoverText()
        {
            if (!Bounty.Ready) RequestStatus();
            BountyRecord r = Bounty.Record;
            if (!Bounty.Ready || Bounty.Locked) return "Body retrieval transaction pending";
            // The bounty owner, or anyone when no record exists, sees the normal tombstone text.
            if (r == null || Player.m_localPlayer == null || r.Owner == Player.m_localPlayer.GetPlayerID()) return Bounty.Stone.GetHoverText();
            // OwnerName is escaped before it enters the rich-text string, and $KEY_Use is expanded
            // by Localize.
            return Localization.instance.Localize($"<color=#EBC66B>Body retrieval bounty</color>\n{System.Security.SecurityElement.Escape(r.OwnerName)} — {r.Reward} Coins\n[<color=yellow><b>$KEY_Use</b></color>] Inspect bounty");
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || Bounty.Locked) return false;
            // Resetting the timer makes a click request status at once, bypassing the two-second
            // throttle.
            if (!Bounty.Ready) { _nextStatusRequest = 0f; RequestStatus(); user.Message(MessageHud.MessageType.Center, "Checking the body retrieval bounty. Try again in a moment."); return true; }
            BountyRecord r = Bounty.Record;
            // hold is passed as false because held input was already rejected above.
            if (r == null || user is Player player && r.Owner == player.GetPlayerID()) return Bounty.Stone.Interact(user, false, alt);
            // Other players request the bounty details instead of opening the container.
            BountyService.Request(new BountyMessage { Action = "inspect", Id = r.Id });
            return true;
        }
        /// <summary>
        /// Item use reaches the tombstone only once status is known and the stone is unlocked.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Bounty.Ready && !Bounty.Locked && Bounty.Stone.UseItem(user, item);
    }
}
