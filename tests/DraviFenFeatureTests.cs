using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Creator names on ships and carts, the creature-owner ward, the Epic Loot effects and the Endgame compatibility.</summary>
    public class DraviFenFeatureTests : Started
    {
        /// <summary>
        /// Internal plugin types are looked up by full name on this assembly, because the tests
        /// cannot reference them directly.
        /// </summary>
        private static readonly Assembly Plugin = typeof(DraviFen.DraviFenPlugin).Assembly;
        /// <summary>
        /// PatchedByCompatibility filters Harmony patch owners by this id, so it must equal the id
        /// the compatibility layer patches under.
        /// </summary>
        private const string CompatibilityOwner = "melravex.DraviFen.EndgameCompatibility";

        /// <summary>
        /// Pressing Attack with a piece selected places it. The frames that follow let the
        /// placement and its network object come into being before the caller queries them.
        /// </summary>
        private static void Place(string piece)
        {
            Player.m_localPlayer.SetSelectedPiece(piece);
            ZInput.Press("Attack");
            StandInWorld.Frames();
        }

        /// <summary>Objects with a network identity: placed pieces, not the placement ghost.</summary>
        private static T[] Placed<T>() where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => c.GetComponentInParent<ZNetView>().IsValid()).ToArray();

        /// <summary>
        /// The health is set on the prefab before instantiating, so the spawned boar starts at
        /// 1000, and damage reads as 1000 minus its health. OnHit needs the capsule collider.
        /// </summary>
        private static Character Boar(Vector3 position)
        {
            GameObject prefab = StandInWorld.Prefab("Boar", typeof(ZNetView), typeof(Character), typeof(CapsuleCollider));
            prefab.GetComponent<Character>().m_health = 1000f;
            return Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>
        /// The item data is cloned so that saving magic on it never alters the ObjectDB prefab
        /// shared by other tests.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab, string effect = null, float value = 0f)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            if (effect != null)
            {
                item.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(effect, value) } });
            }
            return item;
        }

        /// <summary>Fires a projectile from in front of the local player's chest, as a bow or a throw does.</summary>
        private static Projectile Fire(ItemDrop.ItemData item, Vector3 velocity, float gravity = 5f)
        {
            // The projectile is spawned 1 m above the origin, which is the point the tests'
            // distances are measured from. Its hit data carries 100 damage, the base the damage
            // assertions start from. The default gravity of 5 is what an unaffected projectile
            // must keep.
            GameObject prefab = StandInWorld.Prefab("bow_projectile", typeof(ZNetView), typeof(Projectile));
            var projectile = Object.Instantiate(prefab, Vector3.up, Quaternion.identity).GetComponent<Projectile>();
            projectile.m_gravity = gravity;
            projectile.Setup(Player.m_localPlayer, velocity, 0f, new HitData(100f), item, null);
            return projectile;
        }

        /// <summary>
        /// SingleOrDefault throws if two wisps exist, so every test that calls this also checks
        /// that only one wisp ever appears.
        /// </summary>
        private static GameObject Wisp() => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).SingleOrDefault(g => g.name == "Braterel_HomingWisp");

        private static void Compatibility(string method) =>
            Plugin.GetType("DraviFen.EndgameCompatibility").GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        /// <summary>
        /// A method counts as soon as any of its patches is owned by the compatibility id, whatever
        /// the kind of patch.
        /// </summary>
        private static MethodBase[] PatchedByCompatibility() =>
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(CompatibilityOwner)).ToArray();

        [Fact]
        public void PlacedShipAndCartShowTheirCreatorOnHover()
        {
            // The name contains markup characters, and the expected hover text shows them escaped,
            // so a name cannot inject rich-text tags into the hover.
            Player.m_localPlayer.SetPlayerID(1001L, "Ann <b>");
            Place("Karve");
            Place("Cart");
            Assert.EndsWith("\nBuilt by Ann &lt;b&gt;", Placed<ShipControlls>().Single().GetHoverText());
            Assert.EndsWith("\nBuilt by Ann &lt;b&gt;", Placed<Vagon>().Single().GetHoverText());
        }

        [Fact]
        public void PiecesWithoutAStoredCreatorNameKeepTheirHoverText()
        {
            // A cart the player did not place, one set to another player's id, and a piece that is no vehicle.
            Vagon spawned = StandInWorld.Spawn("Cart", Vector3.zero).GetComponent<Vagon>();
            // This cart's creator is set to 2002 while the local player is 1001, so a stored
            // creator id alone must not produce a name.
            Vagon otherBuilder = StandInWorld.Spawn("Cart", Vector3.zero).GetComponent<Vagon>();
            otherBuilder.GetComponent<Piece>().SetCreator(2002L);
            // Without resource costs, the workbench can be placed by a player who carries no
            // materials.
            Player.m_localPlayer.SetNoPlacementCost(true);
            Place("piece_workbench");

            Assert.DoesNotContain("Built by", spawned.GetHoverText());
            Assert.DoesNotContain("Built by", otherBuilder.GetHoverText());
            Piece workbench = Placed<CraftingStation>().Single().GetComponent<Piece>();
            Assert.Equal(1001L, workbench.GetCreator());
            // The workbench does record the local player as creator, yet the creator-name key
            // stays at its default, so names are stored for vehicles only.
            Assert.Equal("", workbench.GetComponent<ZNetView>().GetZDO().GetString("Braterel_CreatorName".GetStableHashCode(), ""));
        }

        [Fact]
        public void CreatureOwnerWardGhostMayBePlacedNextToPlayers()
        {
            // A second player stands 2.5 m in front of the placement point. This is what the plain
            // guard stone, with no ward component, refuses to be placed beside.
            Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, 0f, 2.5f), Quaternion.identity);
            Player.m_localPlayer.SetNoPlacementCost(true);
            Place("guard_stone");
            Assert.Empty(Placed<PrivateArea>());

            Component ward = ZNetScene.instance.GetPrefab("guard_stone").AddComponent(Plugin.GetType("DraviFen.CreatureOwnership.CreatureOwnerWard"));
            Place("guard_stone");
            // The component is removed from the prefab right after placing, so later tests see the
            // unmodified guard_stone.
            Object.DestroyImmediate(ward);
            Assert.Single(Placed<PrivateArea>());
        }

        [Fact]
        public void PointBlankScalesBowDamageByDistance()
        {
            Character boar = Boar(new Vector3(0f, 0f, 11f));
            Projectile arrow = Fire(Item("Bow", "PointBlank", 50f), Vector3.forward * 30f);
            arrow.OnHit(boar.GetComponent<CapsuleCollider>(), new Vector3(0f, 1f, 11f), false, Vector3.back);

            // 11 m lies halfway between 2 m (+50%) and 20 m (-25%): +12.5%.
            Assert.Equal(1000f - 112.5f, boar.GetHealth(), 3);
            // The projectile's own damage stays at 100. The distance scaling applies to the hit it
            // deals, 100 × 1.125 = 112.5, not to the stored value.
            Assert.Equal(100f, arrow.m_damage.m_damage);
        }

        [Fact]
        public void HomingMissileSteersAThrowTowardTheTarget()
        {
            // 40 degrees off the aim and 25 m out: found only through the item's range (30) and the configured cone.
            Character boar = Boar(new Vector3(25f * Mathf.Sin(40f * Mathf.Deg2Rad), 0f, 25f * Mathf.Cos(40f * Mathf.Deg2Rad)));
            // A 60° cone takes in the boar at 40°. The config is cleared in finally so the value
            // cannot leak into other tests.
            EffectConfig.Values["BraterelHomingMissile.AcquireAngle"] = 60f;
            try
            {
                Projectile spear = Fire(Item("SpearFlint", "BraterelHomingMissile", 30f), Vector3.forward * 20f);
                StandInWorld.Frames(5);

                // Gravity is zeroed once the throw homes. The velocity turns toward the boar's
                // positive x side, while its magnitude stays 20, so steering changes direction and
                // not speed.
                Assert.Equal(0f, spear.m_gravity);
                Assert.True(spear.m_vel.x > 0.5f);
                Assert.Equal(20f, spear.m_vel.magnitude, 3);
            }
            finally
            {
                EffectConfig.Values.Clear();
            }
        }

        [Fact]
        public void HomingWispHoversOverTheAimedTargetAndComesHome()
        {
            Character boar = Boar(new Vector3(0f, 0f, 10f));
            ItemDrop.ItemData spear = Item("SpearFlint", "BraterelHomingMissile", 30f);
            Player.m_localPlayer.EquipItem(spear);
            StandInWorld.Frames(15);
            // The wisp should sit at the boar's x and z, 0.8 m above the top of its collider,
            // within 0.3 m after 15 frames.
            Assert.True(Vector3.Distance(Wisp().transform.position, new Vector3(0f, boar.m_collider.bounds.max.y + 0.8f, 10f)) < 0.3f);

            Player.m_localPlayer.UnequipItem(spear);
            StandInWorld.Frames(15);
            // Unequipping the item removes the wisp within 15 frames.
            Assert.Null(Wisp());
        }

        [Fact]
        public void ItemsWithoutTheEffectLeaveProjectilesAsTheyAre()
        {
            Character boar = Boar(new Vector3(0f, 0f, 3f));
            Projectile arrow = Fire(Item("Bow"), Vector3.forward * 30f);
            arrow.OnHit(boar.GetComponent<CapsuleCollider>(), new Vector3(0f, 1f, 3f), false, Vector3.back);
            // Without the effect, the full 100 damage lands even at 3 m, where point-blank scaling
            // would have added damage.
            Assert.Equal(900f, boar.GetHealth(), 3);

            Player.m_localPlayer.EquipItem(Item("SpearFlint"));
            // The spear is equipped and thrown with a sideways x of 1. Both gravity and that x
            // must stay unchanged after five frames.
            Projectile spear = Fire(Item("SpearFlint"), new Vector3(1f, 0f, 20f));
            StandInWorld.Frames(5);
            Assert.Equal(5f, spear.m_gravity);
            Assert.Equal(1f, spear.m_vel.x, 3);
            Assert.Null(Wisp());
        }

        [Fact]
        public void WithEndgameLoadedNativeEpicLootGetsOnlyTheCraftResultFix()
        {
            var dialog = new GameObject("CraftSuccessDialog").AddComponent<CraftSuccessDialog>();
            dialog.NameText = dialog.gameObject.AddComponent<Text>();
            dialog.Description = dialog.gameObject.AddComponent<Text>();
            dialog.Icon = dialog.gameObject.AddComponent<Image>();
            Behaviour[] parts = { dialog.NameText, dialog.Description, dialog.Icon };
            // The loader started Valheim Endgame before DraviFen, so the start took this branch.
            Assert.Equal(new[] { "Show" }, PatchedByCompatibility().Select(m => m.Name));
            // The parts are disabled first, so that Show enabling them again is what the assertion
            // observes.
            Array.ForEach(parts, p => p.enabled = false);
            dialog.Show(Item("Bow"));
            Assert.All(parts, p => Assert.True(p.enabled));
            try
            {
                Compatibility("Shutdown");
                Assert.Empty(PatchedByCompatibility());
                Array.ForEach(parts, p => p.enabled = false);
                dialog.Show(Item("Bow"));
                // After Shutdown, Show leaves the parts disabled, which shows the re-enabling came
                // from the compatibility patch.
                Assert.All(parts, p => Assert.False(p.enabled));
            }
            finally
            {
                // Initialize runs again in finally so that later tests start with the
                // compatibility patch in place.
                Compatibility("Initialize");
            }
        }

        [Fact]
        public void WithoutEndgameEpicLootIsLeftUnpatched()
        {
            PluginInfo endgame = Chainloader.PluginInfos["melravex.ValheimEndgame"];
            // Removing the Endgame entry from the loader's registry lets Initialize run as if that
            // plugin were absent.
            Chainloader.PluginInfos.Remove("melravex.ValheimEndgame");
            try
            {
                Compatibility("Shutdown");
                Compatibility("Initialize");
                Assert.Empty(PatchedByCompatibility());
            }
            finally
            {
                // The entry is put back before re-initializing, so the patch is reapplied for the
                // tests that follow.
                Chainloader.PluginInfos["melravex.ValheimEndgame"] = endgame;
                Compatibility("Initialize");
            }
        }
    }
}
