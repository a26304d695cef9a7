/*
 * Registers the stacking status effects that totems put on players, and hooks them into attack
 * speed and incoming damage. Register creates one status for each of five kinds, once per process.
 * RegisterAttackSpeed runs after Game.Awake and hands AttackSpeed to EpicLoot's animation speed
 * manager through reflection. Each TotemStatus keeps a list of TotemArea sources, drops sources
 * that no longer reach the character on each update, and sums the rest into a capped Strength; it
 * ends when none remain.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class TotemEffects
    {
        /// <summary>
        /// Percent cap for the movement slow. At 80, a player keeps at least a fifth of their
        /// speed.
        /// </summary>
        internal const float MaxStackedPercent = 80f;
        private static bool registered;
        private static bool animationRegistered;
        internal static string StatusName(string kind) { return "VE_Totem_" + kind; }
        internal static void Register()
        {
            if (registered) return;
            Create<TotemMovementSlow>("movement","Slowing totem");
            Create<TotemAttackSlow>("attack","Attack-slowing totem");
            Create<TotemEitrDrain>("eitr","Eitr-draining totem");
            // The health drain ticks once per second with the enemy-hit type.
            Create<TotemHealthDrain>("health","Health-draining totem", status => { status.m_tickInterval = 1f; status.m_hitType = HitData.HitType.EnemyHit; });
            Create<TotemProtection>("protection","Protection totem");
            registered=true;
        }
        private static void Create<T>(string kind,string displayName,Action<T> configure=null) where T:TotemStatus
        {
            T status=ScriptableObject.CreateInstance<T>();
            status.name=StatusName(kind); status.Kind=kind; status.m_name=displayName;
            status.m_tooltip="Each totem in range adds to this effect. Destroy the totems or leave their area to remove it.";
            if (configure != null) configure(status);
            // A failed registration throws instead of leaving a kind without its status.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status,false))) throw new InvalidOperationException("Could not register totem status "+kind);
        }
        [HarmonyPatch(typeof(Game), "Awake")]
        [HarmonyPostfix]
        private static void RegisterAttackSpeed()
        {
            if (animationRegistered) return;
            // Passing true makes GetType throw when the EpicLoot type cannot be found, so this
            // hook requires that assembly. The flag keeps the handler from being added twice if
            // Game.Awake runs again.
            Type manager = Type.GetType("EpicLoot.AnimationSpeedManager, EpicLoot", true);
            Type handler = manager.GetNestedType("Handler", BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo method = typeof(TotemEffects).GetMethod("AttackSpeed", BindingFlags.Static | BindingFlags.NonPublic);
            manager.GetMethod("Add", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { Delegate.CreateDelegate(handler, method), 0 });
            animationRegistered = true;
        }
        private static readonly int AttackStatus = StringExtensionMethods.GetStableHashCode(StatusName("attack"));
        /// <summary>
        /// Changes only players who are mid-attack and carry the attack-slow status. Example: speed
        /// 1.0 with Strength 30 gives 0.7.
        /// </summary>
        private static double AttackSpeed(Character character, double speed)
        {
            Player player = character as Player;
            if (player == null || !player.InAttack() || player.m_currentAttack == null || !(player.GetSEMan().GetStatusEffect(AttackStatus) as TotemAttackSlow is { } slow)) return speed;
            return speed * (1f - slow.Strength / 100f);
        }
        private static readonly int ProtectionStatus = StringExtensionMethods.GetStableHashCode(StatusName("protection"));
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPrefix]
        private static void ReduceProtectedDamage(Character __instance, HitData hit)
        {
            // Scales all damage by 1 - Strength/100 before it is applied. Strength 25 turns 100
            // damage into 75.
            if (__instance.GetSEMan().GetStatusEffect(ProtectionStatus) is TotemProtection status) hit.m_damage.Modify(1 - status.Strength / 100f);
        }
    }

    public abstract class TotemStatus : SE_Stats
    {
        public string Kind = "";
        /// <summary>
        /// Areas currently feeding this status; AddSource lists each area once.
        /// </summary>
        private List<TotemArea> sources = new List<TotemArea>();
        public int Stacks { get; private set; }
        public float Strength { get; private set; }
        protected virtual float Cap { get { return float.MaxValue; } }
        protected abstract string Effect();
        /// <summary>
        /// Only living players can carry totem effects.
        /// </summary>
        public override bool CanAdd(Character character) { return character is Player && !character.IsDead(); }
        public override void Setup(Character character)
        {
            sources = new List<TotemArea>();
            base.Setup(character);
            // The icon comes from the trophy item that TotemVisuals.Trophy names for this kind.
            // Without that item, the icon is left unchanged.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(TotemVisuals.Trophy(Kind));
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) m_icon = drop.m_itemData.GetIcon();
        }
        internal void AddSource(TotemArea source) { if(!sources.Contains(source)) sources.Add(source); }
        public override void UpdateStatusEffect(float dt)
        {
            // Walks backwards so RemoveAt does not skip entries. Example: three areas of 30 each
            // give 90, which the movement slow caps to 80, with Stacks at 3.
            float total=0; for(int index=sources.Count-1;index>=0;index--){TotemArea source=sources[index]; if(source==null||!source.Reaches(m_character))sources.RemoveAt(index); else total+=source.Strength;}
            Stacks=sources.Count; Strength=Mathf.Min(total,Cap); Apply(dt); base.UpdateStatusEffect(dt);
        }
        protected virtual void Apply(float dt) { }
        /// <summary>
        /// Stacks falls to 0 once the last area is gone or out of reach, and that ends the effect.
        /// </summary>
        public override bool IsDone() { return Stacks == 0 || base.IsDone(); }
        /// <summary>
        /// Shown with at most one decimal and a dot, for example 12.5%.
        /// </summary>
        public override string GetIconText() { return Number(Strength) + "%"; }
        public override string GetTooltipString() { return m_tooltip + $"\n\nTotems in range: <color=orange>{Stacks}</color>\n" + Effect(); }
        protected static string Number(float value) { return value.ToString("0.#", CultureInfo.InvariantCulture); }
    }
    public sealed class TotemMovementSlow : TotemStatus
    {
        protected override float Cap { get { return TotemEffects.MaxStackedPercent; } }
        /// <summary>
        /// Strength 40 gives a speed modifier of -0.4.
        /// </summary>
        protected override void Apply(float dt) { m_speedModifier = -Strength / 100f; }
        protected override string Effect() { return "Movement speed: <color=orange>-" + Number(Strength) + "%</color>"; }
    }
}
