/*
 * Applies a room's tablet modifiers to the local player while they stand inside its live,
 * uncleared active room: mist volumes, wet and freezing statuses, totem slows and drains, faster
 * food use, longer potion cooldowns and forced rain or snow. Each enabled instance registers in a
 * static set, and the static Harmony patches use Context to find the instance that currently
 * applies, so game hooks act only while the player qualifies. Configure must run first to supply
 * the run and modifiers. Update re-asserts statuses each frame. Clear undoes statuses, cooldown
 * stretches, mist and weather once the player stops qualifying or the component is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>While active, the participant occupying an in-progress room experiences its active tablet effects.</summary>
public sealed class RoomPlayerEffects : MonoBehaviour
{
    /// <summary>
    /// Guards the one-time reflection registration of AttackSpeed and is shared across all
    /// instances.
    /// </summary>
    private static bool animationRegistered;
    /// <summary>
    /// Particle systems and mist emitters inside the cloned room weather, collected by Weather so
    /// that Clear can stop them and later Weather calls can restart them.
    /// </summary>
    private ParticleSystem[] weatherParticles = Array.Empty<ParticleSystem>();
    private MistEmitter[] weatherMistEmitters = Array.Empty<MistEmitter>();
    /// <summary>
    /// The environment showing before room weather took over, restored by Clear; IndoorWeather
    /// fills it only while it is null, so it is captured at most once per takeover.
    /// </summary>
    private WeatherFrame previousWeather;
    /// <summary>
    /// Arguments of the most recent SetEnv call made while a main camera existed, recorded by
    /// RememberRenderedWeather and copied into previousWeather.
    /// </summary>
    private static WeatherFrame lastWeather;

    private sealed class WeatherFrame
    {
        public EnvMan Owner;
        public EnvSetup Environment;
        public float Day;
        public float Night;
        public float Morning;
        public float Evening;
    }

    /// <summary>
    /// Enabled instances; Context scans them for the one whose conditions hold for a player.
    /// </summary>
    private static readonly HashSet<RoomPlayerEffects> Loaded = new();
    /// <summary>
    /// Status effect templates keyed by kind such as "Wet" or "Movement", built once by SetStatus
    /// and shared by every instance.
    /// </summary>
    private static readonly Dictionary<string, StatusEffect> Templates = new();
    /// <summary>
    /// Live potion status effects mapped to their ttl before stretching, so Clear can put the
    /// original back and MeadCooldown never stretches one twice.
    /// </summary>
    private readonly Dictionary<StatusEffect, float> cooldowns = new();
    /// <summary>
    /// Cloned weather with room-local particle copies, built on the first Weather call and reused
    /// afterwards.
    /// </summary>
    private EnvSetup roomWeather;
    private RoomRun run;
    private TabletEffects effects = new();
    private readonly List<Mister> mistVolumes = new();
    private Player affected;
    private Vector3 mistCenter;
    private float mistRadius;
    /// <summary>
    /// Seconds accumulated toward the next one-second drain tick.
    /// </summary>
    private float drainTimer;
    /// <summary>
    /// The getters from here on only report current state as values or strings and change nothing.
    /// </summary>
    public bool ParticipantInside => Applies(Player.m_localPlayer);
    public bool MistActive => mistVolumes.Any(volume => volume != null && volume.enabled);
    public string MistBehavior => effects.MistBehavior.ToString();
    public bool AttackSpeedHandlerRegistered => animationRegistered;
    public float FoodDepletionPercent => effects.FoodDepletionPercent;
    public float MeadCooldownPercent => effects.MeadCooldownPercent;
    /// <summary>
    /// Lists whichever of the Rain, Snow and Interior environments exist, each with its
    /// outside-only flag and particle system names; null entries read "missing", and the result is
    /// empty when there is no environment manager.
    /// </summary>
    public string WeatherSystems => EnvMan.instance == null ? "" : string.Join(";", new[] { "Rain", "Snow", "Interior" }.Select(name => EnvMan.instance.m_environments.FirstOrDefault(environment => environment.m_name == name)).Where(environment => environment != null).Select(environment => $"{environment.m_name}:outsideOnly={environment.m_psystemsOutsideOnly},systems=" + string.Join(",", environment.m_psystems?.Select(system => system == null ? "missing" : system.name) ?? Array.Empty<string>())));
    /// <summary>
    /// A 40 percent slow gives 0.6. Values are clamped to 0–90 percent, so 120 gives 0.1. The
    /// factor is 1 when no movement totem covers the player.
    /// </summary>
    public float MovementFactor => HasTotem("movement") ? 1f - Mathf.Clamp(effects.MovementSlowPercent, 0f, 90f) / 100f : 1f;
    public float AttackFactor => HasTotem("attack") ? 1f - Mathf.Clamp(effects.AttackSlowPercent, 0f, 90f) / 100f : 1f;
    public int EitrDrainTicks { get; private set; }
    public int HealthDrainTicks { get; private set; }
    public float ExtraFoodTimerSeconds { get; private set; }
    public string ActiveRoomStatuses => affected == null ? "" : string.Join(",", affected.GetSEMan().GetStatusEffects().Where(status => status.name.StartsWith("VE_Room", StringComparison.Ordinal)).Select(status => status.name));
    /// <summary>
    /// Shows each stretched potion effect with its saved ttl, current ttl and remaining time.
    /// </summary>
    public string MeadCooldowns => string.Join(";", cooldowns.Where(pair => pair.Key != null).Select(pair => $"{pair.Key.name}:original={pair.Value:0.##},current={pair.Key.m_ttl:0.##},remaining={pair.Key.GetRemaningTime():0.##}"));

    /// <summary>
    /// Stores the owning run and modifiers, and on the first call with mist enabled builds the mist
    /// volumes; later calls only swap the run and modifiers, so the volume count and sizes stay as
    /// first built.
    /// </summary>
    internal void Configure(RoomRun owner, TabletEffects modifiers)
    {
        run = owner;
        effects = modifiers;
        if (!modifiers.Mist || mistVolumes.Count != 0)
        {
            return;
        }

        // With no solid collider, the bounds stay a 1×1×1 box at the room origin; otherwise the
        // first solid collider replaces this box and the rest are merged in, so the placeholder
        // never widens the result.
        var bounds = new Bounds(transform.position, Vector3.one);
        var boundsInitialized = true;
        foreach (var collider in GetComponentsInChildren<Collider>())
        {
            if (!collider.isTrigger)
            {
                if (boundsInitialized)
                {
                    bounds = collider.bounds;
                    boundsInitialized = false;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
        }

        mistCenter = bounds.center;
        // The horizontal radius is the larger half-extent in x or z; a 40 by 24 room gives 20.
        mistRadius = Mathf.Max(bounds.extents.x, bounds.extents.z);
        // One room-wide volume for FullRoom, three orbiting banks for MovingBanks, and twelve ring
        // volumes for any other behavior.
        var count = modifiers.MistBehavior == RoomMistBehavior.FullRoom ? 1 : modifiers.MistBehavior == RoomMistBehavior.MovingBanks ? 3 : 12;
        for (var i = 0; i < count; i++)
        {
            var holder = new GameObject($"VE_RoomMist_{i}");
            // The holder stays inactive while the Mister is added and configured, so Unity defers
            // the component's Awake and OnEnable until its radius and height are set.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.position = bounds.center;
            var volume = holder.AddComponent<Mister>();
            // FullRoom reaches the corner-to-centre distance plus 4; the other behaviors start at
            // 65 percent of the horizontal radius.
            volume.m_radius = modifiers.MistBehavior == RoomMistBehavior.FullRoom ? bounds.extents.magnitude + 4f : mistRadius * 0.65f;
            volume.m_height = bounds.extents.y + 4f;
            // Volumes stay off until UpdateMist turns them on for a qualifying player.
            volume.enabled = false;
            holder.SetActive(true);
            mistVolumes.Add(volume);
        }
    }

    /// <summary>
    /// Membership in Loaded follows enable state, and disabling also clears every effect on the
    /// player.
    /// </summary>
    private void OnEnable() => Loaded.Add(this);
    private void OnDisable()
    {
        Loaded.Remove(this);
        Clear();
    }

    /// <summary>
    /// True only for the local, living player who participates in a live or evacuating run whose
    /// geometry is this object, whose current room is not cleared, and whose active room contains
    /// the player's position; also false before Configure sets a run.
    /// </summary>
    private bool Applies(Player player) => isActiveAndEnabled && run != null && player != null && player == Player.m_localPlayer && !player.IsDead() && run.IsParticipant(player.GetPlayerID()) && run.State is RoomState.Live or RoomState.Evacuating && run.Geometry == gameObject && !run.CurrentRoomCleared && run.ContainsActiveRoom(player.transform.position);
    /// <summary>
    /// Returns the first loaded instance that applies to the player, or null; patches use this to
    /// decide whether to act.
    /// </summary>
    private static RoomPlayerEffects Context(Player player)
    {
        foreach (var candidate in Loaded)
        {
            if (candidate.Applies(player))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Each frame either clears everything or re-asserts the room statuses for the local player,
    /// then applies drains once per accumulated second.
    /// </summary>
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!Applies(player))
        {
            Clear();
            return;
        }

        affected = player;
        UpdateMist();
        var manager = player.GetSEMan();
        // Room wetness is added only when the player isn't natively wet, so the two don't stack.
        var alreadyWet = manager.GetStatusEffect(SEMan.s_statusEffectWet) != null;
        SetStatus(player, "Wet", effects.Rain && !alreadyWet);
        var protection = player.GetDamageModifiers().GetModifier(HitData.DamageType.Frost);
        // Any frost resistance, immunity or ignore from gear or other effects exempts the player
        // from room freezing.
        var externalProtection = protection is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant or HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore or HitData.DamageModifier.SlightlyResistant;
        // A campfire status or standing in a warm, cozy area also counts as shelter, as does
        // already having native freezing.
        var sheltered = manager.HaveStatusEffect(SEMan.s_statusEffectCampFire) || EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.WarmCozyArea, 1f) != null;
        SetStatus(player, "Freezing", effects.Freezing && !externalProtection && !sheltered && !manager.HaveStatusEffect(SEMan.s_statusEffectFreezing));
        SetStatus(player, "Movement", HasTotem("movement"));
        // The speed modifier is rewritten each frame from the current modifiers, so a 30 percent
        // slow becomes -0.3.
        if (manager.GetStatusEffect("VE_RoomMovement".GetStableHashCode()) is SE_Stats movement)
        {
            movement.m_speedModifier = -Mathf.Clamp(effects.MovementSlowPercent, 0f, 90f) / 100f;
        }
        SetStatus(player, "Attack", HasTotem("attack"));
        SetStatus(player, "Eitr", HasTotem("eitr"));
        SetStatus(player, "Health", HasTotem("health"));

        drainTimer += Time.deltaTime;
        // Drains fire at most once per frame after a full second has built up, and the timer then
        // restarts from zero.
        if (drainTimer < 1f)
        {
            return;
        }

        drainTimer = 0f;
        if (HasTotem("eitr"))
        {
            // Eitr and health each lose the per-second amount from the modifiers, counted in the
            // tick properties.
            player.UseEitr(effects.EitrDrainPerSecond);
            EitrDrainTicks++;
        }

        if (HasTotem("health"))
        {
            HealthDrainTicks++;
            // Health loss goes through normal damage handling as an enemy hit at the player's
            // centre.
            player.Damage(new HitData
            {
                m_point = player.GetCenterPoint(),
                m_damage = { m_damage = effects.HealthDrainPerSecond },
                m_hitType = HitData.HitType.EnemyHit
            });
        }
    }

    /// <summary>
    /// Requires Update to have set the affected player and that player to still qualify before
    /// asking RoomHazards about a totem of that kind at their position.
    /// </summary>
    private bool HasTotem(string kind) => affected != null && Applies(affected) && RoomHazards.HasTotem(run, kind, affected.transform.position);

    /// <summary>
    /// Places each mist volume around the room centre according to the mist behavior, and turns it
    /// on or off with the Mist flag.
    /// </summary>
    private void UpdateMist()
    {
        var now = ZNet.instance.GetTimeSeconds();
        // Wave start is stored in milliseconds and converted to seconds; a missing or zero value
        // turns off the closing progression.
        var started = run.HazardData.GetLong("VE_WaveStartedAt") / 1000d;
        // The fraction runs from 0 at wave start to 1 after 60 seconds, so 30 seconds in gives
        // 0.5.
        var closeFraction = started <= 0 ? 0f : Mathf.Clamp01((float)(now - started) / 60f);
        for (var i = 0; i < mistVolumes.Count; i++)
        {
            var volume = mistVolumes[i];
            // Volumes are spaced evenly around the circle, for example 30 degrees apart for
            // twelve.
            var angle = i * Mathf.PI * 2f / mistVolumes.Count;
            var orbit = 0f;
            if (effects.MistBehavior == RoomMistBehavior.MovingBanks)
            {
                // Moving banks make one full rotation every 90 seconds of server time, orbit at 65
                // percent of the radius and shrink to 40 percent of it.
                angle += (float)(now % 90d) * Mathf.PI * 2f / 90f;
                orbit = mistRadius * 0.65f;
                volume.m_radius = mistRadius * 0.4f;
            }
            else if (effects.MistBehavior == RoomMistBehavior.ClosingEachWave)
            {
                // Closing rings start outside the room at 1.7 times the radius and tighten to 0.55
                // times; at fraction 0.5 the orbit is 1.125 times the radius. FullRoom keeps orbit
                // 0, so its single volume sits at the centre.
                orbit = mistRadius * Mathf.Lerp(1.7f, 0.55f, closeFraction);
            }

            volume.transform.position = mistCenter + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * orbit;
            volume.enabled = effects.Mist;
        }
    }

    /// <summary>
    /// Undoes what this instance applied to the player and the environment. Update calls it every
    /// frame the player doesn't qualify, so each step must tolerate having nothing to undo.
    /// </summary>
    private void Clear()
    {
        foreach (var volume in mistVolumes)
        {
            if (volume != null)
            {
                volume.enabled = false;
            }
        }

        if (affected != null)
        {
            foreach (var kind in new[] { "Wet", "Freezing", "Movement", "Attack", "Eitr", "Health" })
            {
                affected.GetSEMan().RemoveStatusEffect(("VE_Room" + kind).GetStableHashCode(), true);
            }
        }

        foreach (var pair in cooldowns)
        {
            if (pair.Key != null)
            {
                // Stretched potion cooldowns get their saved original ttl back.
                pair.Key.m_ttl = pair.Value;
            }
        }

        cooldowns.Clear();
        affected = null;
        drainTimer = 0f;
        var previous = previousWeather;
        previousWeather = null;
        // Previous weather is restored only on the same environment manager it was captured from.
        // This SetEnv call passes through IndoorWeather, which does not substitute this room's
        // weather because this instance no longer applies.
        if (previous != null && previous.Owner != null && previous.Owner == EnvMan.instance)
        {
            previous.Owner.SetEnv(previous.Environment, previous.Day, previous.Night, previous.Morning, previous.Evening, Time.deltaTime);
        }

        // Room weather copies are silenced but kept, so a later Weather call can restart them
        // instead of building new ones.
        foreach (var particles in weatherParticles)
        {
            if (particles != null && !particles.isStopped)
            {
                particles.Stop();
            }
        }

        foreach (var emitter in weatherMistEmitters)
        {
            if (emitter != null)
            {
                emitter.enabled = false;
            }
        }
    }

    /// <summary>
    /// Removes the VE_Room-prefixed status when disabled; otherwise adds it, building and caching a
    /// template on first use of each kind.
    /// </summary>
    private static void SetStatus(Player player, string kind, bool enabled)
    {
        var statusName = "VE_Room" + kind;
        var manager = player.GetSEMan();
        if (!enabled)
        {
            manager.RemoveStatusEffect(statusName.GetStableHashCode(), true);
            return;
        }

        if (!Templates.TryGetValue(kind, out var template) || template == null)
        {
            // Wet and Freezing copy the native effects so they behave like them under a separate
            // name; if the native effect can't be found, nothing is added.
            if (kind is "Wet" or "Freezing")
            {
                var native = ObjectDB.instance.GetStatusEffect(kind.GetStableHashCode());
                if (native == null)
                {
                    return;
                }

                template = UnityEngine.Object.Instantiate(native);
            }
            else
            {
                // Totem kinds get a plain stats effect with a readable name and tooltip, borrowing
                // the Cold icon when it exists; Update sets Movement's speed change later.
                var status = ScriptableObject.CreateInstance<SE_Stats>();
                status.m_name = kind switch { "Movement" => "Slowing totem", "Attack" => "Attack-slowing totem", "Eitr" => "Eitr-draining totem", _ => "Health-draining totem" };
                status.m_tooltip = "Destroy the nearby totem or leave its area to remove this effect.";
                var cold = ObjectDB.instance.GetStatusEffect("Cold".GetStableHashCode());
                if (cold != null)
                {
                    status.m_icon = cold.m_icon;
                }
                template = status;
            }

            template.name = statusName;
            template.m_nameHash = 0;
            // Two-second lifetime with empty start and stop messages; Update re-adds the effect
            // every frame while its condition holds.
            template.m_ttl = 2f;
            template.m_startMessage = "";
            template.m_stopMessage = "";
            Templates[kind] = template;
        }

        manager.AddStatusEffect(template);
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.HaveStatusEffect), typeof(int)), HarmonyPostfix]
    private static void RecognizeRoomWet(SEMan __instance, int nameHash, ref bool __result)
    {
        if (!__result && nameHash == SEMan.s_statusEffectWet && Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSEMan() && Context(Player.m_localPlayer) != null)
        {
            __result = __instance.GetStatusEffect("VE_RoomWet".GetStableHashCode()) != null;
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride)), HarmonyPostfix]
    private static void EnvironmentOverride(EnvMan __instance, ref string __result)
    {
        var context = Context(Player.m_localPlayer);
        if (context == null)
        {
            return;
        }

        var selected = context.effects.Rain ? "Rain" : context.effects.Freezing ? "Snow" : "";
        if (selected.Length > 0 && __instance.GetEnv(selected) != null)
        {
            __result = selected;
        }
    }

    // Native weather selection may ask for a forced name before GetEnvironmentOverride is consulted.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnv)), HarmonyPostfix]
    private static void MissingForcedWeather(EnvMan __instance, string name, ref EnvSetup __result)
    {
        // Acts only when GetEnv found nothing for the forced environment name, and then supplies
        // the room's weather clone built from Rain or Snow.
        if (__result != null || string.IsNullOrEmpty(__instance.m_forceEnv) || name != __instance.m_forceEnv)
        {
            return;
        }

        var context = Context(Player.m_localPlayer);
        if (context == null || !context.effects.Rain && !context.effects.Freezing)
        {
            return;
        }

        var selected = context.effects.Rain ? "Rain" : "Snow";
        var source = __instance.m_environments.FirstOrDefault(environment => environment.m_name == selected);
        if (source != null)
        {
            __result = context.Weather(source);
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv)), HarmonyPrefix]
    private static void IndoorWeather(ref EnvSetup env)
    {
        var context = Context(Player.m_localPlayer);
        if (context == null || !context.effects.Rain && !context.effects.Freezing)
        {
            return;
        }

        var selected = context.effects.Rain ? "Rain" : "Snow";
        var source = EnvMan.instance.m_environments.FirstOrDefault(environment => environment.m_name == selected);
        if (source == null)
        {
            return;
        }

        // A frame is saved only when none is saved yet and the last rendered frame belongs to the
        // current environment manager.
        if (context.previousWeather == null && lastWeather?.Owner == EnvMan.instance)
        {
            context.previousWeather = new WeatherFrame
            {
                Owner = lastWeather.Owner,
                Environment = lastWeather.Environment.Clone(),
                Day = lastWeather.Day,
                Night = lastWeather.Night,
                Morning = lastWeather.Morning,
                Evening = lastWeather.Evening
            };
        }

        env = context.Weather(source);
    }

    /// <summary>
    /// Returns the cached room weather after restarting its particles and mist emitters, or on
    /// first use builds it from the source environment.
    /// </summary>
    private EnvSetup Weather(EnvSetup source)
    {
        if (roomWeather != null)
        {
            foreach (var particles in weatherParticles)
            {
                var emission = particles.emission;
                emission.enabled = true;
                if (particles.isStopped)
                {
                    particles.Play(false);
                }
            }

            foreach (var emitter in weatherMistEmitters)
            {
                emitter.enabled = true;
            }

            return roomWeather;
        }

        roomWeather = source.Clone();
        // Outside-only is turned off so the copied systems also show indoors.
        roomWeather.m_psystemsOutsideOnly = false;
        roomWeather.m_psystems = (source.m_psystems ?? Array.Empty<GameObject>()).Where(original => original != null).Select(original =>
        {
            // Systems whose parent chain follows the player keep following: unless the system
            // follows the player itself, it goes under a new anchor that copies the follower's
            // settings. All other systems hang under the room.
            var followedParent = original.transform.parent == null ? null : original.transform.parent.GetComponentInParent<FollowPlayer>();
            var parent = followedParent == null ? transform : followedParent.transform;
            if (followedParent != null && original.GetComponent<FollowPlayer>() == null)
            {
                var anchor = new GameObject("VE_RoomWeatherAnchor_" + original.name);
                anchor.transform.SetParent(transform, false);
                anchor.transform.SetPositionAndRotation(followedParent.transform.position, followedParent.transform.rotation);
                var follow = anchor.AddComponent<FollowPlayer>();
                follow.m_follow = followedParent.m_follow;
                follow.m_lockYPos = followedParent.m_lockYPos;
                // The height cap is raised to at least 1000 above the room, so followers aren't
                // held below a room built high up.
                follow.m_maxYPos = Mathf.Max(followedParent.m_maxYPos, transform.position.y + 1000f);
                parent = anchor.transform;
            }

            var holder = UnityEngine.Object.Instantiate(original, parent);
            holder.name = "VE_RoomWeather_" + original.name;
            // An instantiated parent keeps the original child's local offset.
            holder.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            holder.SetActive(true);
            foreach (var follower in holder.GetComponentsInChildren<FollowPlayer>(true))
            {
                follower.m_maxYPos = Mathf.Max(follower.m_maxYPos, transform.position.y + 1000f);
            }
            // Particles start cleared with emission off, so the first build is silent; the cached
            // branch above turns emission on when Weather is called again.
            foreach (var particles in holder.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Clear();
                var emission = particles.emission;
                emission.enabled = false;
                particles.Play(false);
            }
            return holder;
        }).ToArray();
        // Every particle system and mist emitter in the copies is collected so Clear can stop them
        // and later calls can restart them.
        weatherParticles = roomWeather.m_psystems.SelectMany(holder => holder.GetComponentsInChildren<ParticleSystem>(true)).ToArray();
        weatherMistEmitters = roomWeather.m_psystems.SelectMany(holder => holder.GetComponentsInChildren<MistEmitter>(true)).ToArray();
        return roomWeather;
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv)), HarmonyPostfix]
    private static void RememberRenderedWeather(EnvMan __instance, EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt)
    {
        // Records the environment and intensities of the latest SetEnv call, but skips calls made
        // while there is no main camera.
        if (Utils.GetMainCamera() == null)
        {
            return;
        }

        lastWeather ??= new WeatherFrame();
        lastWeather.Owner = __instance;
        lastWeather.Environment = env;
        lastWeather.Day = dayInt;
        lastWeather.Night = nightInt;
        lastWeather.Morning = morningInt;
        lastWeather.Evening = eveningInt;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects)), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> SeparateRoomWeatherStatuses(IEnumerable<CodeInstruction> instructions)
    {
        // Rewrites calls to EnvMan.IsWet, IsCold and IsFreezing inside the player's environment
        // status update so they call the Native wrappers below.
        foreach (var instruction in instructions)
        {
            foreach (var name in new[] { "IsWet", "IsCold", "IsFreezing" })
            {
                var method = AccessTools.Method(typeof(EnvMan), name);
                if (instruction.Calls(method))
                {
                    instruction.operand = AccessTools.Method(typeof(RoomPlayerEffects), "Native" + name);
                    break;
                }
            }

            yield return instruction;
        }
    }

    private static bool ControlsWeatherStatuses()
    {
        var context = Context(Player.m_localPlayer);
        return context != null && (context.effects.Rain || context.effects.Freezing);
    }

    /// <summary>
    /// While a room with rain or freezing applies, these report false, so the forced weather adds
    /// no native wet, cold or freezing status and only the room statuses remain.
    /// </summary>
    private static bool NativeIsWet() => !ControlsWeatherStatuses() && EnvMan.IsWet();
    private static bool NativeIsCold() => !ControlsWeatherStatuses() && EnvMan.IsCold();
    private static bool NativeIsFreezing() => !ControlsWeatherStatuses() && EnvMan.IsFreezing();

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood)), HarmonyPrefix]
    private static void FoodRate(Player __instance, float dt, bool forceUpdate)
    {
        // Adds extra time to the food timer before the native update runs; at 50 percent the timer
        // advances 1.5 times as fast. Forced updates are left unchanged.
        var context = Context(__instance);
        if (context == null || forceUpdate)
        {
            return;
        }

        var extra = dt * Game.m_foodRate * context.effects.FoodDepletionPercent / 100f;
        __instance.m_foodUpdateTimer += extra;
        context.ExtraFoodTimerSeconds += extra;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem)), HarmonyPostfix]
    private static void MeadCooldown(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        // After a successful consume, lengthens the ttl of a potion status effect that shows a
        // cooldown icon; 50 percent turns 120 seconds into 180.
        var context = Context(__instance);
        if (!__result || context == null || context.effects.MeadCooldownPercent <= 0f)
        {
            return;
        }

        var status = item.m_shared.m_consumeStatusEffect;
        if (status == null || !status.m_cooldownIcon || !status.name.StartsWith("Potion", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var instance = __instance.GetSEMan().GetStatusEffect(status.NameHash());
        // An effect already in the map is not stretched again, so repeated consumes can't compound
        // the increase.
        if (instance == null || instance.m_ttl <= 0f || context.cooldowns.ContainsKey(instance))
        {
            return;
        }

        context.cooldowns[instance] = instance.m_ttl;
        instance.m_ttl *= 1f + context.effects.MeadCooldownPercent / 100f;
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Awake)), HarmonyPostfix]
    private static void RegisterAttackSpeed()
    {
        // Registers AttackSpeed once with an external animation speed manager found by reflection;
        // Type.GetType with true throws if that assembly or type is absent.
        if (animationRegistered)
        {
            return;
        }

        var manager = Type.GetType("EpicLoot.AnimationSpeedManager, EpicLoot", true);
        var handler = manager.GetNestedType("Handler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        var add = manager.GetMethod("Add", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var effect = typeof(RoomPlayerEffects).GetMethod(nameof(AttackSpeed), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var callback = Delegate.CreateDelegate(handler, effect);
        add.Invoke(null, new object[] { callback, 0 });
        animationRegistered = true;
    }

    private static double AttackSpeed(Character character, double speed)
    {
        // Scales animation speed only while the player is mid-attack inside an attack totem's
        // area; a 25 percent slow gives 0.75 times the speed.
        if (character is not Player player || !player.InAttack() || player.m_currentAttack == null)
        {
            return speed;
        }

        var context = Context(player);
        return context != null && RoomHazards.HasTotem(context.run, "attack", player.transform.position)
            ? speed * (1f - Mathf.Clamp(context.effects.AttackSlowPercent, 0f, 90f) / 100f)
            : speed;
    }
}
