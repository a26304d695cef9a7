/*
 * Gives each Ascendant boss variant its own look on top of a shared AscendantLook base. Every
 * subclass keeps its template set in a static field filled by its LoadTemplates call and returns
 * it through Templates, so each LoadTemplates has to run before an instance needs the set.
 * Variants with extra parts build them in OnApplied and update them in Tick overrides that receive
 * a time and an attacking flag. Eikthyr and Fader build AscendantArcs between named anchor points,
 * Elder adds a pulsing core light, Yagluth calls QuietVanillaParticles, and Moder blends a shader
 * phase by health.
 */
using System.Linq;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class EikthyrAscendantLook : AscendantLook
    {
        /// <summary>
        /// Shared by every Eikthyr look; it stays null until LoadTemplates runs, and OnApplied
        /// dereferences it for the arc material.
        /// </summary>
        private static AscendantTemplates templates;
        private AscendantArcs arcs;

        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Eikthyr Ascendant", "EikthyrAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }

        protected override void OnApplied()
        {
            // Every point whose key starts with one of the three prefixes becomes an arc anchor;
            // arcs exist only after this runs, which is why Tick checks for null.
            arcs = new AscendantArcs(transform,
                Points.Where(p => p.Key.StartsWith("FX_AntlerTip") ||
                    p.Key.StartsWith("FX_ChainAnchor_L") || p.Key.StartsWith("FX_ChainAnchor_R"))
                    .Select(p => p.Value).ToArray(),
                Instance(templates.Material("Arc")), 3, 3f, Created);
        }

        protected override void Tick(float now, bool attacking)
        {
            if (arcs != null) arcs.Tick(now, attacking);
        }
    }

    internal sealed class BonemassAscendantLook : AscendantLook
    {
        private static AscendantTemplates templates;

        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Bonemass Ascendant", "BonemassAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }
    }

    internal sealed class QueenAscendantLook : AscendantLook
    {
        private static AscendantTemplates templates;

        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Queen Ascendant", "QueenAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }
    }

    internal sealed class FaderAscendantLook : AscendantLook
    {
        private static AscendantTemplates templates;
        private AscendantArcs arcs;

        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Fader Ascendant", "FaderAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }

        protected override void OnApplied()
        {
            // Same arc setup as Eikthyr, but anchored on horn and spine tips and built with 4 and
            // 5f where Eikthyr passes 3 and 3f.
            arcs = new AscendantArcs(transform,
                Points.Where(p => p.Key.StartsWith("FX_HornTip") || p.Key.StartsWith("FX_SpineTip"))
                    .Select(p => p.Value).ToArray(),
                Instance(templates.Material("Arc")), 4, 5f, Created);
        }

        protected override void Tick(float now, bool attacking)
        {
            if (arcs != null) arcs.Tick(now, attacking);
        }
    }

    internal sealed class ElderAscendantLook : AscendantLook
    {
        private static AscendantTemplates templates;
        private Light coreLight;
        /// <summary>
        /// Starts far in the past, so surge clamps to 0 on the first Tick and the first attack can
        /// start a surge at once.
        /// </summary>
        private float surgeStart = -100f;

        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Elder Ascendant", "ElderAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }

        protected override void OnApplied()
        {
            // Without a FX_ChestCore anchor no light is made, and Tick then returns early on the
            // null coreLight.
            if (!Points.TryGetValue("FX_ChestCore", out var anchor)) return;
            var lightObject = new GameObject("VE_ElderCoreLight") { layer = anchor.gameObject.layer };
            lightObject.transform.SetParent(anchor, false);
            coreLight = lightObject.AddComponent<Light>();
            coreLight.type = LightType.Point;
            coreLight.color = new Color(1f, 0.3f, 0.9f);
            coreLight.range = 9f;
            coreLight.shadows = LightShadows.None;
            Created(lightObject);
        }

        protected override void Tick(float now, bool attacking)
        {
            if (coreLight == null) return;
            // A new surge starts only while attacking and once more than 1.5 s have passed since
            // the last start, so a held attack restarts it every 1.5 s.
            if (attacking && now - surgeStart > 1.5f) surgeStart = now;
            // Surge falls linearly from 1 to 0 over 1.2 s: 0.6 s after a start it is 0.5, and from
            // 1.2 s until the next start it stays 0.
            var surge = Mathf.Clamp01(1f - (now - surgeStart) / 1.2f);
            // The sine swings the base between 1.2 and 2.0; a fresh surge adds up to 2.5, so the
            // peak is near 4.5.
            coreLight.intensity = 1.6f + 0.4f * Mathf.Sin(now * 2.2f) + 2.5f * surge;
        }
    }

    internal sealed class YagluthAscendantLook : AscendantLook
    {
        private static AscendantTemplates templates;

        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Yagluth Ascendant", "YagluthAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }

        /// <summary>
        /// Builds no extra objects; it only passes these two values to QuietVanillaParticles once
        /// the look is applied.
        /// </summary>
        protected override void OnApplied() { QuietVanillaParticles(0.4f, 0.45f); }
    }

    /// <summary>
    /// Shifts Moder's look between ice and fire with its health:
    /// 0 is ice, 1 is fire.
    /// </summary>
    internal sealed class ModerAscendantLook : AscendantLook
    {
        internal static void LoadTemplates()
        {
            templates = AscendantTemplates.Load("Moder Ascendant", "ModerAscendant");
        }

        protected override AscendantTemplates Templates { get { return templates; } }

        protected override void OnApplied()
        {
            // Starts directly in the state that matches current health, with no blend, so a boss
            // already at half health or less shows as fire at once.
            fire = Character.GetHealthPercentage() <= FireHealth;
            phase = fire ? 1f : 0f;
            SetAll(Phase, phase);
        }

        protected override void Tick(float now, bool attacking)
        {
            var health = Character.GetHealthPercentage();
            // Hysteresis: fire begins at 50% health or less but ends only above 60%, so at 55% the
            // current state holds and small heals do not flip it back and forth.
            if (!fire && health <= FireHealth) fire = true;
            else if (fire && health > IceHealth) fire = false;

            var target = fire ? 1f : 0f;
            // Once the phase reaches its target nothing more is written, so SetAll runs only while
            // a change is under way.
            if (Mathf.Approximately(phase, target)) return;
            // Moves 1/4 per second, so a full swing from 0 to 1 takes 4 s; a reversal midway
            // starts back from the current value.
            phase = Mathf.MoveTowards(phase, target, Time.deltaTime / ChangeSeconds);
            SetAll(Phase, phase);
        }

        private static readonly int Phase = Shader.PropertyToID("_Phase");
        private const float FireHealth = 0.5f;
        private const float IceHealth = 0.6f;
        private const float ChangeSeconds = 4f;
        private static AscendantTemplates templates;

        private float phase;
        private bool fire;
    }
}
