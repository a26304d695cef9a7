using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using cameraTools.Replay;
using cameraTools.Staging;
using EpicLoot;
using ValheimEndgame;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class EndgameEventTests : Started
    {
        /// <summary>
        /// The sender of every routed call and the remote owner given to ZDOs. The Elder test also
        /// connects it through ZNet.instance.Connect.
        /// </summary>
        private const long Peer = 7L;

        /// <summary>Runs an action and returns what was logged meanwhile.</summary>
        private static string Logged(Action action)
        {
            // Keeps the previous writer and restores it in finally, so a throwing action does not
            // leave the console captured for later tests. Only text written through Console during
            // the action is returned.
            TextWriter output = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { action(); }
            finally { System.Console.SetOut(output); }
            return log.ToString();
        }

        /// <summary>
        /// Objects are placed along the x axis, so a test sets distances through x. For example,
        /// the summons test puts Bonemass at 20 and its blob at 23, three units apart.
        /// </summary>
        private static GameObject Spawn(string prefab, float x = 5f) => StandInWorld.Spawn(prefab, new Vector3(x, 0f, 0f));

        /// <summary>A routed call from the peer to an object, as the game delivers one.</summary>
        private static void Call(Component target, string method, Action<ZPackage> write)
        {
            var package = new ZPackage();
            write(package);
            package.SetPos(0);
            // The target is addressed by its ZDO uid, so it must carry a ZNetView with a ZDO. The
            // sender is always Peer, so handlers see a remote caller rather than the local one.
            ZRoutedRpc.instance.Receive(Peer, target.GetComponent<ZNetView>().GetZDO().m_uid, method, package);
        }

        /// <summary>
        /// Damage goes through the routed RPC_Damage path, serialized by HitData.Serialize, instead
        /// of a direct Damage call, so the networked receive path is the one under test.
        /// </summary>
        private static void Hit(Component target, HitData hit) => Call(target, "RPC_Damage", hit.Serialize);

        [Fact]
        public void UberBossesWearTheAscendantLookThatTheConsoleSwitchesAndTunes()
        {
            GameObject boss = Spawn("VE_UberEikthyr");
            StandInWorld.Frames();
            Transform visual = boss.transform.Find("Visual");
            Assert.NotNull(visual.Find("VE_EikthyrAscendant_Part"));
            // The reply counts the materials that took the property: 2 for _Surge, and 0 for a
            // property no material has.
            Assert.Equal("Set _Surge = 0.5 on 2 materials.", Run("ve_ubertune _Surge 0.5"));
            Assert.Equal("Set _Nope = 1 on 0 materials.", Run("ve_ubertune _Nope 1"));

            // Switching the look to none removes the ascendant part from Visual, and switching
            // back to ascendant rebuilds it.
            Assert.Equal("Uber boss look: none", Run("ve_uberlook none"));
            Assert.Null(visual.Find("VE_EikthyrAscendant_Part"));
            Run("ve_uberlook ascendant");
            Assert.NotNull(visual.Find("VE_EikthyrAscendant_Part"));
        }

        [Fact]
        public void TheEldersScreamCursesEligiblePlayersOncePerCastFromItsOwner()
        {
            // The peer is connected before the elder is cursed so the later calls come from a
            // known peer.
            ZNet.instance.Connect(Peer, "peer", "Peer");
            Humanoid elder = Spawn("VE_UberElder").GetComponent<Humanoid>();
            StandInWorld.Frames();
            Player player = Player.m_localPlayer;
            ZDO cursed = player.m_nview.GetZDO();
            int curse = "VE_ElderMovementCurse".GetStableHashCode();
            // Attack starts the scream and OnAttackTrigger fires it. The cast marks the local
            // player with the curse and records the elder's id on the player's ZDO.
            EndgameUberBossTests.Attack(elder, "gd_king_scream");
            elder.OnAttackTrigger();
            Assert.True(player.GetSEMan().HaveStatusEffect(curse));
            Assert.Equal(elder.GetZDOID(), cursed.GetZDOID("VE_ElderCurseBoss"));
            StandInWorld.Frames();
            Assert.True(GameObject.Find("Elder curse seed").activeSelf);

            player.GetSEMan().RemoveStatusEffect(curse);
            // Sends the curse as the peer would: the elder's id, a cast sequence and the current
            // time in ticks.
            void Curse(int sequence) => Call(player, "VE_ElderCurse", p => { p.Write(elder.GetZDOID()); p.Write(sequence); p.Write(ZNet.instance.GetTime().Ticks); });
            // While the elder is still owned locally, a curse sent by the peer is ignored.
            Curse(2);
            Assert.False(player.GetSEMan().HaveStatusEffect(curse));
            // Once the peer owns the elder, its sequence 1 applies nothing while sequence 2
            // applies the curse.
            elder.m_nview.GetZDO().SetOwner(Peer);
            Curse(1);
            Assert.False(player.GetSEMan().HaveStatusEffect(curse));
            Curse(2);
            Assert.True(player.GetSEMan().HaveStatusEffect(curse));

            // The root the curse adds starts with the immobilize effect on the player.
            Assert.Equal("fx_Immobilize", ObjectDB.instance.GetStatusEffect("VE_ElderRoot".GetStableHashCode()).m_startEffects.m_effectPrefabs.Single().m_prefab.name);
            // A peer's player whom the curse roots bursts its seed here too, with the burst's sound.
            Player rooted = Spawn("Player").GetComponent<Player>();
            // A peer-owned player whose ZDO carries a root time stands for another player the
            // curse has rooted.
            rooted.m_nview.GetZDO().SetOwner(Peer);
            rooted.m_nview.GetZDO().Set("VE_ElderCurseRootedAt", ZNet.instance.GetTime().Ticks);
            StandInWorld.Frames();
            // The burst and its sound are expected 0.6 units above the rooted player's head point.
            Vector3 seed = rooted.GetHeadPoint() + Vector3.up * 0.6f;
            Assert.All(new[] { "vfx_BombBlob_explode_poison", "sfx_oozebomb_explode" }, name => Assert.Equal(seed, GameObject.Find(name).transform.position));
            // The local player's root bursts once, and a new curse after it bursts nothing.
            int Bursts() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "vfx_BombBlob_explode_poison");
            // Rooting the local player adds one burst to the peer player's one, giving 2.
            cursed.Set("VE_ElderCurseRootedAt", ZNet.instance.GetTime().Ticks);
            StandInWorld.Frames();
            Assert.Equal(2, Bursts());
            player.GetSEMan().RemoveStatusEffect(curse);
            // A fresh curse after the root has burst leaves the count at 2, so an old root time
            // does not burst again.
            Curse(3);
            StandInWorld.Frames();
            Assert.Equal(2, Bursts());
        }

        [Fact]
        public void ProtectiveObjectsShieldTheBossAndAFailedPlacementLeavesItOpen()
        {
            Character boss = Spawn("VE_UberBonemass").GetComponent<Character>();
            StandInWorld.Frames();
            float health = boss.GetHealth();
            // While protective placement is pending the boss ignores the hit, and its health stays
            // unchanged.
            Hit(boss, new HitData(100f));
            Assert.Equal(health, boss.GetHealth());

            string log = Logged(() => StandInWorld.Frames(60));
            Assert.Contains("Protective object placement failed: No reachable floor for every protective object around Uber Bonemass.", log);
            // After the failure the boss is open, so the same 100 damage now comes off in full.
            Hit(boss, new HitData(100f));
            Assert.Equal(health - 100f, boss.GetHealth());
        }

        [Fact]
        public void ModersFirePhaseTurnsItsFrostProjectilesToFire()
        {
            Character moder = Spawn("VE_UberModer").GetComponent<Character>();
            StandInWorld.Frames();
            // Dropping Moder to a quarter of its health and running 30 frames switches it into the
            // fire phase. That sets the VE_ModerFire flag and makes Moder immune to fire.
            moder.SetHealth(moder.GetMaxHealth() * 0.25f);
            StandInWorld.Frames(30);
            Assert.True(moder.m_nview.GetZDO().GetBool("VE_ModerFire"));
            Assert.Equal(HitData.DamageModifier.Immune, moder.m_damageModifiers.m_fire);

            var projectile = new GameObject("shot").AddComponent<Projectile>();
            // A projectile set up by Moder in this phase has its 40 frost damage moved to fire
            // (fire 40, frost 0) and ground fire as its on-hit spawn.
            projectile.Setup(moder, Vector3.forward, -1f, new HitData { m_damage = { m_frost = 40f } }, null, null);
            Assert.Equal(40f, projectile.m_damage.m_fire);
            Assert.Equal(0f, projectile.m_damage.m_frost);
            Assert.Equal("VE_Moder_GroundFire", projectile.m_spawnOnHit.name);

            // Landing still sends out the frost shockwave within 40 frames.
            moder.Land();
            StandInWorld.Frames(40);
            Assert.NotNull(GameObject.Find("VE_FrostShockwave(Clone)"));
        }

        [Fact]
        public void UberCreaturesArmThemselvesWithTheirFamilysOwnWeapons()
        {
            Humanoid heldyr = Spawn("VE_Eikthyr_Heldyr").GetComponent<Humanoid>();
            StandInWorld.Frames();
            ItemDrop.ItemData antler = heldyr.GetInventory().GetAllItems().Single();
            Assert.Equal("VE_Heldyr_Antler", antler.m_dropPrefab.name);
            // The held antler's shared data is a different object from the prefab's, so changes
            // made to the creature's item do not touch the prefab's item.
            Assert.NotSame(antler.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared, antler.m_shared);
        }

        [Fact]
        public void AFrozenHordeStaysFrozenAndUnstartedWithoutItsRun()
        {
            Humanoid member = Spawn("Neck").GetComponent<Humanoid>();
            // A creature carrying a horde key but no running horde is held frozen. The assigned
            // attack is cleared, it takes no damage and it joins the Boss faction.
            member.m_nview.GetZDO().Set("VE_HordeKey", "horde");
            member.m_currentAttack = new Attack();
            StandInWorld.Frames();
            float health = member.GetHealth();
            Hit(member, new HitData(10f));
            Assert.Equal(health, member.GetHealth());
            Assert.False(member.InAttack());
            Assert.Equal(Character.Faction.Boss, member.m_faction);

            GameObject shell = Spawn("ve_event_horde_ice");
            Hit(shell.GetComponent<Destructible>(), new HitData(10f));
            // The ice shell's health value stays unwritten (the -1 default), so the hit did not
            // count.
            Assert.Equal(-1f, shell.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, -1f));

            var monolith = Spawn("ve_event_horde_monolith", 1f).GetComponent<Interactable>();
            // The monolith accepts the interaction, but a release call with 0 starts nothing: no
            // end time, no released count and no rewards panel.
            Assert.True(monolith.Interact(Player.m_localPlayer, false, false));
            Call((Component)monolith, "VE_HordeRelease", p => p.Write(0));
            ZDO anchor = ((Component)monolith).GetComponent<ZNetView>().GetZDO();
            Assert.Equal(0L, anchor.GetLong("VE_HordeEnd"));
            Assert.Equal(0, anchor.GetInt("VE_HordeReleased"));
            Assert.False(Hud.instance.transform.Find("hudroot/FrozenHordeRewards").gameObject.activeSelf);
        }

        [Fact]
        public void TheFrozenHordeWeatherJoinsTheGamesEnvironments()
        {
            EnvMan Environments(params string[] names)
            {
                var manager = new GameObject("EnvMan");
                // The object starts inactive so EnvMan's Awake runs only on SetActive(true), after
                // the environments are added. Each ambient clip is named after its environment so
                // the test can tell which loop was copied.
                manager.SetActive(false);
                EnvMan env = manager.AddComponent<EnvMan>();
                env.m_environments.AddRange(names.Select(name => new EnvSetup { m_name = name, m_ambientLoop = new AudioClip { name = name } }));
                manager.SetActive(true);
                return env;
            }
            Assert.Contains("The Crypt environment is missing, so the Frozen Horde keeps each room's own weather.", Logged(() => Environments("SnowStorm")));
            // The first manager is destroyed at once so the next call builds a new
            // EnvMan.instance.
            Object.DestroyImmediate(EnvMan.instance.gameObject);

            EnvSetup frozen = Environments("Crypt", "SnowStorm").GetEnv("VE_FrozenHorde");
            // The added environment freezes and is cold, but is not wet and not a default, and it
            // borrows SnowStorm's ambient loop.
            Assert.True(frozen.m_isFreezing && frozen.m_isCold && !frozen.m_isWet && !frozen.m_default);
            Assert.Equal("SnowStorm", frozen.m_ambientLoop.name);
            // Forcing Crypt is still reported as the override while the Frozen Horde environment
            // exists.
            EnvMan.instance.SetForceEnvironment("Crypt");
            Assert.Equal("Crypt", EnvMan.instance.GetEnvironmentOverride());
        }

        [Fact]
        public void ABuffShrineShowsItsBuffAndGrantsNothingOutsideAnActiveRoom()
        {
            ZNetView shrine = Spawn("ve_event_buff_shrine", 1f).GetComponent<ZNetView>();
            shrine.GetZDO().Set("VE_ShrineBuff", "health");
            shrine.GetZDO().Set("VE_ShrineStrength", 25);
            shrine.GetZDO().Set("VE_ShrineDuration", 120);
            // The ZDO's buff, strength and duration shape the hover text. For example, health with
            // 25 and 120 reads "+25% health regeneration for 120 seconds".
            Assert.StartsWith("Shrine of Health Regeneration\n+25% health regeneration for 120 seconds\n", shrine.GetComponent<Hoverable>().GetHoverText());

            Assert.True(shrine.GetComponent<Interactable>().Interact(Player.m_localPlayer, false, false));
            // No active room surrounds the shrine, so the grant marks no use for the player and
            // adds no status effect.
            Call(shrine, "VE_GrantShrine", p => { });
            Assert.False(shrine.GetZDO().GetBool("VE_ShrineUsed_" + Player.m_localPlayer.GetPlayerID()));
            Assert.Empty(Player.m_localPlayer.GetSEMan().GetStatusEffects());
        }

        [Fact]
        public void AKilledHordeCreatureCountsTowardItsOfferingOnlyUnderAKnownKey()
        {
            string run = Guid.NewGuid().ToString("N");
            // A bare ZDO stands for an active room of a fresh run, with one frozen_horde event in
            // slot 0.
            ZDO record = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            record.Set("VE_Room_RunId", run);
            record.Set("VE_Room_State", (int)RoomState.Active);
            record.Set("VE_Room_Events", "- Id: frozen_horde\n  Slot: 0\n  Parameters: { creatures: '6', duration: '60', currencyPerKill: '10' }\n");
            void Kill(string key)
            {
                // Each kill first registers the key as a hazard of this run and as an object
                // objective. It then tags a spawned creature with the key and run and kills it.
                record.Set("VE_Hazard_Event/frozen_horde/0/" + key + "/Room/0", run);
                record.Set("VE_ObjectObjective_" + key, "frozen_horde:0:0:" + key);
                Character creature = Spawn("Neck").GetComponent<Character>();
                creature.m_nview.GetZDO().Set("VE_EncounterCreature", key);
                creature.m_nview.GetZDO().Set("VE_Encounter", run);
                creature.SetHealth(0f);
            }
            Kill("horde3");
            Kill("horde6");
            // Of the two kills only one raises the slot's kill counter, and horde3's objective is
            // marked done.
            Assert.Equal(1, record.GetInt("VE_EventCounter_frozen_horde_0_kills"));
            Assert.True(record.GetBool("VE_EventDone_frozen_horde:0:0:horde3"));
        }

        [Fact]
        public void EachOfferingEventChecksItsOwnParametersInTheConfigFolder()
        {
            string folder = Path.Combine(Paths.ConfigPath, "ValheimEndgame");
            string embedded = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("ValheimEndgame.offerings.yaml")).ReadToEnd();
            Plugin.Instance.Config.TryGetEntry("Configuration", "UseCustomConfiguration", out ConfigEntry<bool> custom);
            // The custom configuration is switched on so the file written to the config folder is
            // read rather than the embedded one.
            custom.Value = true;
            try
            {
                foreach ((string from, string to, string reason) in new[]
                {
                    ("shrines: \"1\"", "shrines: \"4\"", "events.buff_shrine: shrines must be a whole number from 1 to 3."),
                    ("price: 800", "price: 800\n    parameters: { rounds: \"1\" }", "events.fallen_warrior: This event has no parameters."),
                    ("creatures: \"6\"", "creatures: \"7\"", "events.frozen_horde: creatures must be between 1 and 6."),
                    ("rewardRolls: \"5\"", "rewardRolls: \"-5\"", "events.boss_eikthyr: rewardRolls must be a whole number from 0 to 100."),
                    ("events:", "events:\n  - id: test_marker\n    enabled: true\n    parameters: { rewardQuantity: \"2\" }", "events.test_marker: rewardPrefab is required."),
                })
                {
                    Directory.CreateDirectory(folder);
                    // Each case writes the embedded offerings with one replacement applied.
                    // Replace changes every match of the text.
                    File.WriteAllText(Path.Combine(folder, "offerings.yaml"), embedded.Replace(from, to));
                    // A restart loads the edited file. Its error must name the offending event,
                    // and the catalog must stay null, so the whole file is refused.
                    Assert.Contains(reason, Logged(() => { StandInWorld.Start(); StandInWorld.Frames(); }));
                    Assert.Null(Plugin.Instance.Catalog);
                }
            }
            finally
            {
                // Turns the custom configuration back off and removes the folder so later tests
                // load the embedded offerings.
                custom.Value = false;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HazardsOutsideAMarkedRoomHurtNobodyAndTotemsTakeOnlyToolDamage()
        {
            GameObject totem = Spawn("VE_Hazard_movement");
            // The hit carries 50 slash and 20 chop. The totem's health after it reflects only what
            // tool damage the totem accepts.
            Hit(totem.GetComponent<Destructible>(), new HitData { m_damage = { m_slash = 50f, m_chop = 20f } });
            Assert.Equal(880f, totem.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health));

            Player player = Player.m_localPlayer;
            float health = player.GetHealth();
            GameObject pulse = StandInWorld.Spawn("VE_Hazard_fire_pulse", player.transform.position);
            // The pulse is placed on the player with fire damage set, so only the missing room
            // mark keeps the player unharmed.
            pulse.GetComponentInChildren<Aoe>().m_damage.m_fire = 50f;
            GameObject orbs = Spawn("VE_Hazard_fireball", 1f);
            StandInWorld.Frames();
            // Reports an orb hit with index 0 on the player. Outside a marked room the player's
            // health must still be unchanged.
            Call(orbs.transform, "VE_OrbHit", p => { p.Write(0); p.Write(player.GetZDOID()); });
            StandInWorld.Frames();
            Assert.Equal(health, player.GetHealth());
        }

        private static string TabletTooltip(params (string Effect, float Value)[] effects)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("ve_tablet_tier03");
            // The item data is cloned so that saving a magic item does not change the prefab's own
            // data. The drop prefab is set because the clone is passed on to the tooltip.
            ItemDrop.ItemData tablet = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            tablet.m_dropPrefab = prefab;
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            magic.Effects.AddRange(effects.Select(e => new MagicItemEffect(e.Effect, e.Value)));
            tablet.SaveMagicItem(magic);
            return ItemDrop.ItemData.GetTooltip(tablet, 1, false, 0f);
        }

        [Fact]
        public void ATabletsEpicLootEffectsSetItsRewardBudget()
        {
            // The three effects together give a 45% reward budget.
            Assert.Contains("\nReward budget from modifiers: +45%", TabletTooltip(("VE_PopulationStandard", 25f), ("VE_BearTraps", 1f), ("VE_SLS_0_426967", 1f)));
            Assert.Contains("<color=red>Unsupported tablet effect VE_Flying. Create a new tablet with current effects.</color>", TabletTooltip(("VE_Flying", 1f)));
            // A spawn count of 5 is outside the 1 to 4 allowed for totem modifiers, so the tooltip
            // shows the error in red.
            Assert.Contains("<color=red>Totem modifiers require a whole spawn count from 1 to 4.</color>", TabletTooltip(("VE_SlowTotems", 5f)));
        }

        [Fact]
        public void ForcedCreatureEffectsFollowTheModifiersTheStarLevelSystemOffers()
        {
            Assert.Contains("VE_SLS_0_426967", EpicLoot.API.MagicEffects.Keys);
            Assert.Contains("VE_SLS_2_426F737353756D6D6F6E6572", EpicLoot.API.MagicEffects.Keys);
            var available = EpicLoot.API.Requirements["melravex.ValheimEndgame.SlsAvailable"];
            // The requirement accepts an SLS-backed effect and rejects an effect that is not from
            // StarLevelSystem.
            Assert.True(available(null, null, "VE_SLS_0_426967", true, false, false));
            Assert.False(available(null, null, "VE_BearTraps", true, false, false));
            var major = StarLevelSystem.modules.APIReciever.ModifiersByType[0];
            // Removing "Big" from the type 0 modifiers makes the effect unavailable. The finally
            // block puts it back at index 0 so other tests see the list unchanged.
            major.Remove("Big");
            try { Assert.False(available(null, null, "VE_SLS_0_426967", true, false, false)); }
            finally { major.Insert(0, "Big"); }
        }

        [Fact]
        public void CameraToolsGetsTheReplayAndStagingHooksOnlyOnceItIsLoaded()
        {
            // A peer-owned Queen flagged with the legion shield shows the shield effect as a child
            // unless replay hooks suppress it.
            bool ShieldedQueen()
            {
                GameObject queen = Spawn("VE_UberQueen");
                ZDO zdo = queen.GetComponent<ZNetView>().GetZDO();
                zdo.SetOwner(Peer);
                zdo.Set("VE_LegionShield", true);
                StandInWorld.Frames();
                return queen.transform.Find("vfx_GoblinShield") != null;
            }
            // The start found no cameraTools, so its replay state reaches nothing.
            ReplayHooks.Replaying = true;
            try
            {
                Assert.True(ShieldedQueen());

                // Loads cameraTools and then calls each link's non-public static Initialize
                // through reflection, since the start did not find cameraTools.
                Chainloader.Load(typeof(cameraTools.CameraTools));
                foreach (string link in new[] { "ValheimEndgame.CameraToolsReplay", "ValheimEndgame.CameraToolsStaging" })
                    typeof(Plugin).Assembly.GetType(link).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                // With the hooks installed and replay running, the shield effect is not shown.
                Assert.False(ShieldedQueen());
                // Only the listed rooms can be staged. Unknown rooms such as mines_hall build
                // nothing.
                Assert.Null(ReplayHooks.Builders["VE_Room_"]("VE_Room_mines_hall", Vector3.zero, Quaternion.identity));
                Assert.Equal(new[] { "ashlands_gate", "ashlands_keep", "uber_eikthyr_grove", "uber_arena" }, StageHooks.Rooms());
                Assert.Null(StageHooks.Build("mines_hall", Vector3.zero));
                Assert.NotNull(StageHooks.Build("ashlands_gate", Vector3.zero));

                GameObject eikthyr = Spawn("VE_UberEikthyr");
                StandInWorld.Frames();
                MonoBehaviour[] own = eikthyr.GetComponents<MonoBehaviour>().Where(b => b.GetType().Namespace == "ValheimEndgame").ToArray();
                // Staging disables every ValheimEndgame behaviour on the boss except its look.
                // Unstaging and one frame later re-enable them all.
                StageHooks.Staged(eikthyr, true);
                Assert.Equal(new[] { "EikthyrAscendantLook" }, own.Where(b => b.enabled).Select(b => b.GetType().Name));
                StageHooks.Staged(eikthyr, false);
                StandInWorld.Frames();
                Assert.All(own, b => Assert.True(b.enabled));
            }
            finally { ReplayHooks.Replaying = false; }
        }

        [Fact]
        public void EveryOfferingEventHasItsOfferingItem()
        {
            foreach ((string id, string name) in new[] { ("test_marker", "Marker Test"), ("buff_shrine", "Shrine"), ("fallen_warrior", "Fallen Warrior"),
                ("frozen_horde", "Frozen Horde"), ("boss_eikthyr", "Uber Eikthyr"), ("boss_elder", "Uber Elder"), ("boss_bonemass", "Uber Bonemass"),
                ("boss_moder", "Uber Moder"), ("boss_yagluth", "Uber Yagluth"), ("boss_queen", "Uber Queen"), ("boss_fader", "Uber Fader") })
            {
                ItemDrop.ItemData.SharedData offering = ObjectDB.instance.GetItemPrefab("ve_offering_" + id).GetComponent<ItemDrop>().m_itemData.m_shared;
                // Each offering's localized name is its event name plus " Offering", and its
                // description ends with the altar instructions.
                Assert.Equal(name + " Offering", Localization.instance.Localize(offering.m_name));
                Assert.EndsWith("Place it in a room altar's offering slot beside a tablet. Activation consumes it.", Localization.instance.Localize(offering.m_description));
            }
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("ve_frost_shards"));
        }

        [Fact]
        public void UberSummonsServeTheNearestBoss()
        {
            Character bonemass = Spawn("VE_UberBonemass", 20f).GetComponent<Character>();
            StandInWorld.Frames();
            bonemass.SetHealth(bonemass.GetMaxHealth() * 0.5f);
            GameObject blob = Spawn("VE_Bonemass_Blob", 23f);
            StandInWorld.Frames(10);
            // The blob three units from the wounded boss is used up within 10 frames and heals the
            // boss above half health.
            Assert.True(blob == null);
            Assert.True(bonemass.GetHealthPercentage() > 0.5f);
            // The heal shows on the boss, and the healer's end where it stood.
            Assert.Equal(bonemass.GetCenterPoint(), GameObject.Find("vfx_Potion_health_medium(Clone)").transform.position);
            Assert.NotNull(GameObject.Find("vfx_blob_frost_death(Clone)"));

            Character queen = Spawn("VE_UberQueen", 30f).GetComponent<Character>();
            queen.m_nview.GetZDO().SetOwner(Peer);
            queen.m_nview.GetZDO().Set("VE_LegionShield", true);
            float health = queen.GetHealth();
            Hit(queen, new HitData(100f));
            // With the legion shield on, the Queen loses 40 of a 100 hit.
            Assert.Equal(health - 40f, queen.GetHealth(), 3);
            Character tick = Spawn("VE_VampiricTick", 31f).GetComponent<Character>();
            StandInWorld.Frames();
            Hit(tick, new HitData(1f));
            // A hit of 1 leaves the tick at two thirds of its maximum health minus 0.01.
            Assert.Equal(tick.GetMaxHealth() * 2f / 3f - 0.01f, tick.GetHealth(), 2);
            var bite = new HitData(4f);
            bite.SetAttacker(tick);
            Player.m_localPlayer.Damage(bite);
            // The tick's bite of 4 on the player heals the Queen by 4, so her loss goes from 40 to
            // 36.
            Assert.Equal(health - 36f, queen.GetHealth(), 3);

            Spawn("VE_UberEikthyr", 10f);
            Character neck = Spawn("VE_Eikthyr_LightningNeck", 6f).GetComponent<Character>();
            // Within 40 frames the neck has served Eikthyr and is gone, and the player is dead or
            // no longer present.
            StandInWorld.Frames(40);
            Assert.True(Player.m_localPlayer == null || Player.m_localPlayer.IsDead());
            Assert.True(neck == null);
        }
    }
}
