/*
 * Rebuilds a location asset's structural layout at a saved location proxy and sorts each piece
 * against the saved objects around it. Create calls ReadLayout, which places the asset at the
 * origin, replays its random spawns with the proxy's stored seed and maps every kept piece into
 * world space at the proxy's pose. Create then fills Existing, Damaged and Missing. Any ambiguity,
 * such as a duplicate, an occupied position, an unloaded object or an overlapping player build,
 * throws instead of returning a partial plan. ReadLayout restores the asset, activation flags,
 * biome and Unity's random state before it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DraviFen {
    /// <summary>
    /// Reads a location asset's original structural layout and matches it against the saved structural objects.
    /// </summary>
    internal sealed class PortStructurePlan {
        /// <summary>
        /// Saved objects that matched a template entry by prefab, position and rotation.
        /// </summary>
        internal readonly List<ZDO> Existing = new();
        /// <summary>
        /// Loaded matched pieces whose saved health is below their prefab maximum.
        /// </summary>
        internal readonly List<WearNTear> Damaged = new();
        /// <summary>
        /// Template entries with nothing saved at their position.
        /// </summary>
        internal readonly List<Entry> Missing = new();

        internal static PortStructurePlan Create(GameObject asset, LocationProxy proxy, ZDO trader) {
            var template = ReadLayout(asset, proxy, trader);
            // The 2000 cap also bounds the pairwise duplicate scan below to about two million
            // comparisons.
            if (template.Count == 0 || template.Count > 2000) {
                throw new InvalidOperationException("Unsupported structural piece count: " + template.Count);
            }
            // Two entries with the same prefab within 0.1 units and 1 degree would both claim one
            // saved object, so such a template is rejected up front.
            for (var i = 0; i < template.Count; i++) {
                for (var j = i + 1; j < template.Count; j++) {
                    if (template[i].Prefab == template[j].Prefab
                        && Vector3.Distance(template[i].Position, template[j].Position) < 0.1f
                        && Quaternion.Angle(template[i].Rotation, template[j].Rotation) < 1f) {
                        throw new InvalidOperationException("The template contains duplicate structural pieces.");
                    }
                }
            }

            var sectorObjects = new List<ZDO>();
            // Every template entry is compared against this single snapshot of saved objects near
            // the proxy's zone.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(proxy.transform.position), new(3, 0, false), sectorObjects, null);
            var plan = new PortStructurePlan();
            var matched = new HashSet<ZDOID>();
            foreach (var entry in template) {
                // comparing holds anything at the position whatever its prefab; matches narrows it
                // to the same prefab and a rotation within 1 degree.
                var comparing = sectorObjects.Where(
                    zdo => Vector3.Distance(zdo.GetPosition(), entry.Position) < 0.1f).ToList();
                var matches = comparing.Where(
                    zdo => zdo.GetPrefab() == entry.Prefab
                        && Quaternion.Angle(zdo.GetRotation(), entry.Rotation) < 1f).ToList();
                if (matches.Count > 1) {
                    throw new InvalidOperationException("Duplicate pieces at " + entry.Position);
                }
                if (matches.Count == 1) {
                    var zdo = matches[0];
                    // A nonzero creator marks a player-placed object, which must not be counted as
                    // an original piece.
                    if (zdo.GetLong(ZDOVars.s_creator, 0) != 0L) {
                        throw new InvalidOperationException("Player construction occupies an original piece position at " + entry.Position);
                    }
                    // The duplicate scan does not cover entries 0.15 units apart that both lie
                    // within 0.1 of one object, so this set keeps each object to a single entry.
                    if (!matched.Add(zdo.m_uid)) {
                        throw new InvalidOperationException("Multiple template pieces match one saved object.");
                    }
                    // Scale and health are read from the live component, so a matched piece must
                    // be instantiated nearby.
                    var instance = ZNetScene.instance.FindInstance(zdo);
                    var wear = instance == null ? null : instance.GetComponent<WearNTear>();
                    if (wear == null) {
                        throw new InvalidOperationException("A structural piece is not loaded. Remain beside the port and retry.");
                    }
                    if (Vector3.Distance(wear.transform.localScale, entry.Template.transform.localScale) > 0.01f) {
                        throw new InvalidOperationException("An existing piece has a different scale at " + entry.Position);
                    }
                    plan.Existing.Add(zdo);
                    // A missing health value defaults to the maximum, so an unset value counts as
                    // undamaged.
                    if (zdo.GetFloat(ZDOVars.s_health, wear.m_health) < wear.m_health) {
                        plan.Damaged.Add(wear);
                    }
                    continue;
                }
                // Something is at the position but differs in prefab or rotation, so the piece is
                // treated as blocked rather than missing.
                if (comparing.Count != 0) {
                    throw new InvalidOperationException("Another saved object occupies a missing piece position at " + entry.Position);
                }
                // Every player-built object in the sector must be loaded so that its solid
                // colliders can be tested against the space the missing piece would fill.
                foreach (var zdo in sectorObjects.Where(zdo => zdo.GetLong(ZDOVars.s_creator, 0) != 0L)) {
                    var instance = ZNetScene.instance.FindInstance(zdo);
                    if (instance == null) {
                        throw new InvalidOperationException("Nearby player construction is not loaded.");
                    }
                    var bounds = WorldBounds(entry);
                    if (instance.GetComponentsInChildren<Collider>().Any(collider => !collider.isTrigger && collider.bounds.Intersects(bounds))) {
                        throw new InvalidOperationException("Player construction overlaps a missing piece at " + entry.Position);
                    }
                }
                plan.Missing.Add(entry);
            }
            return plan;
        }

        /// <summary>
        /// One structural piece from the layout, with its source view and its world pose at the
        /// proxy.
        /// </summary>
        internal sealed class Entry {
            internal ZNetView Template;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal int Prefab;
        }

        private static Bounds WorldBounds(Entry entry) {
            // Starting with a 0.05 unit box keeps the bounds non-empty when the template has no
            // renderers.
            var bounds = new Bounds(entry.Position, Vector3.one * 0.05f);
            var root = entry.Template.transform;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) {
                var rendererBounds = renderer.bounds;
                // The bits of i pick the sign on each axis; for example i = 5 (binary 101) gives
                // the corner (+x, -y, +z).
                for (var i = 0; i < 8; i++) {
                    var corner = rendererBounds.center + Vector3.Scale(
                        rendererBounds.extents,
                        new(
                            (i & 1) == 0 ? -1f : 1f,
                            (i & 2) == 0 ? -1f : 1f,
                            (i & 4) == 0 ? -1f : 1f));
                    // Each corner is expressed in the template root's local frame and then
                    // re-posed at the entry's world position and rotation, giving an axis-aligned
                    // box around the rotated renderers.
                    var localOffset = Quaternion.Inverse(root.rotation) * (corner - root.position);
                    bounds.Encapsulate(entry.Position + (entry.Rotation * localOffset));
                }
            }
            return bounds;
        }

        private static List<Entry> ReadLayout(GameObject asset, LocationProxy proxy, ZDO trader) {
            var location = asset.GetComponent<Location>();
            // Generated layouts, interiors and scaled assets are rejected, since the world mapping
            // below assumes an unscaled, static hierarchy.
            if (location == null || location.m_generator != null
                || location.m_interiorTransform != null
                || Vector3.Distance(asset.transform.localScale, Vector3.one) > 0.001f) {
                throw new InvalidOperationException("This location layout is unsupported.");
            }

            // Activation flags, the asset's pose, Unity's random state and the biome are captured
            // here so the finally block can restore them.
            var transforms = asset.GetComponentsInChildren<Transform>(true);
            var active = transforms.Select(transform => transform.gameObject.activeSelf).ToArray();
            var assetPosition = asset.transform.position;
            var assetRotation = asset.transform.rotation;
            var randomState = Random.state;
            var biome = location.m_biome;
            var result = new List<Entry>();
            try {
                // Components are collected before randomizing; only views still active afterwards
                // are used.
                var views = Utils.GetEnabledComponentsInChildren<ZNetView>(asset);
                var spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
                var objects = Utils.GetEnabledComponentsInChildren<RandomObject>(asset);
                foreach (var spawn in spawns) {
                    spawn.Prepare();
                }

                // At the origin with no rotation, each child's world position is its offset from
                // the asset root. For example, an offset of (2,0,0) under a proxy at (100,0,50)
                // turned 90 degrees about Y maps to (100,0,48).
                asset.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                // The proxy's saved seed drives RandomSpawn and RandomObject. Spawns run before
                // objects, and reordering them would change which random values each one draws.
                Random.InitState(proxy.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_seed, 0));
                foreach (var spawn in spawns) {
                    spawn.Randomize(
                        proxy.transform.position + (proxy.transform.rotation * spawn.transform.position),
                        location,
                        null);
                }
                foreach (var random in objects) {
                    random.Randomize(
                        proxy.transform.position + (proxy.transform.rotation * random.transform.position),
                        location,
                        null);
                }

                // Exactly one active view must coincide with the saved trader, which shows the
                // replayed layout agrees with the saved world. It is counted before the structural
                // filter, so the trader need not be a structural piece.
                var traderCount = 0;
                foreach (var view in views) {
                    if (view.gameObject.activeSelf) {
                        var position = proxy.transform.position + (proxy.transform.rotation * view.transform.position);
                        var rotation = proxy.transform.rotation * view.transform.rotation;
                        // The hash of the prefab name is the value compared with a saved object's
                        // prefab.
                        var prefab = Utils.GetPrefabName(view.gameObject).GetStableHashCode();
                        if (prefab == trader.GetPrefab()
                            && Vector3.Distance(position, trader.GetPosition()) < 0.1f
                            && Quaternion.Angle(rotation, trader.GetRotation()) < 1f) {
                            traderCount++;
                        }
                        var piece = view.GetComponent<Piece>();
                        // Only plain workbench or stonecutter pieces that have WearNTear and a
                        // single network view are kept. Pieces with storage, stands, smelting,
                        // fermenting, fire or plants are skipped.
                        if (piece == null || view.GetComponent<WearNTear>() == null
                            || (piece.m_category != Piece.PieceCategory.BuildingWorkbench
                                && piece.m_category != Piece.PieceCategory.BuildingStonecutter)
                            || view.GetComponentsInChildren<ZNetView>(true).Length != 1
                            || view.GetComponentInChildren<Container>(true) != null
                            || view.GetComponent<ItemStand>() != null
                            || view.GetComponent<Smelter>() != null
                            || view.GetComponent<Fermenter>() != null
                            || view.GetComponent<Fireplace>() != null
                            || view.GetComponent<Plant>() != null) {
                            continue;
                        }
                        // A kept piece more than 100 units from the proxy aborts the whole read.
                        if (Vector3.Distance(position, proxy.transform.position) > 100f) {
                            throw new InvalidOperationException("A template piece is outside the supported port radius.");
                        }
                        if (ZNetScene.instance.GetPrefab(prefab) == null) {
                            throw new InvalidOperationException("A structural prefab is not registered: " + view.name);
                        }
                        result.Add(new Entry {
                            Template = view,
                            Position = position,
                            Rotation = rotation,
                            Prefab = prefab,
                        });
                    }
                }
                if (traderCount != 1) {
                    throw new InvalidOperationException("The saved trader does not match this location's original layout.");
                }
            } finally {
                // This runs even when an exception is thrown, so the shared asset and the global
                // random sequence are left as they were.
                asset.transform.SetPositionAndRotation(assetPosition, assetRotation);
                for (var i = 0; i < transforms.Length; i++) {
                    transforms[i].gameObject.SetActive(active[i]);
                }
                location.m_biome = biome;
                Random.state = randomState;
            }
            return result;
        }
    }
}
