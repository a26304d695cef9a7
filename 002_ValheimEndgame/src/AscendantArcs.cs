/*
 * Draws short-lived jagged lines between randomly chosen pairs of nearby points from a fixed pool
 * of line renderers built once in the constructor. Each Tick either redraws a live arc with fresh
 * random offsets or, once its time is up, hides it and may reuse the slot for a new pair. A single
 * timer shared by all slots spaces out new arcs, with shorter gaps while attacking. Tick has to
 * run every frame for the arcs to flicker and expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimEndgame;

// Short-lived lightning arcs between nearby points of the Ascendant's look, more frequent while it attacks.
internal sealed class AscendantArcs
{
    private readonly List<Transform> points;
    /// <summary>
    /// One slot per renderer: the two transforms it spans and the time it ends. The constructor
    /// fills slots with null ends and expiry 0, which marks them free.
    /// </summary>
    private readonly List<(LineRenderer renderer, Transform from, Transform to, float expiresAt)> arcs = [];
    private readonly float reach;
    /// <summary>
    /// Earliest time a new arc may start. It is shared by every slot, so a single Tick starts at
    /// most one arc.
    /// </summary>
    private float next;

    /// <summary>
    /// Each arc object is handed to created right after it is parented, before its LineRenderer is
    /// added.
    /// </summary>
    internal AscendantArcs(Transform owner, IEnumerable<Transform> points, Material material, int count, float reach, Action<GameObject> created)
    {
        this.points = points.ToList();
        this.reach = reach;
        for (int i = 0; i < count; i++)
        {
            GameObject go = new("VE_AscendantArc");
            go.transform.SetParent(owner, false);
            created(go);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            // Tick reads positionCount, so changing it here changes how many kinks each arc has.
            line.positionCount = 10;
            line.widthMultiplier = 0.07f;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.colorGradient = new Gradient
            {
                colorKeys = [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
                alphaKeys = [new GradientAlphaKey(0.2f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0.2f, 1f)]
            };
            line.enabled = false;
            arcs.Add((line, null, null, 0f));
        }
    }

    internal void Tick(float now, bool attacking)
    {
        // With fewer than two points no source can have a distinct target, so slots are neither
        // updated nor hidden.
        if (points.Count < 2) return;
        for (int i = 0; i < arcs.Count; i++)
        {
            (LineRenderer line, Transform from, Transform to, float expiresAt) = arcs[i];
            if (line == null) continue;
            if (now < expiresAt && from != null && to != null)
            {
                Vector3 a = from.position, b = to.position;
                // side is perpendicular to the arc and to world up, and arm is perpendicular to
                // both, so the jitter plane is sideways to the arc. For a vertical arc the cross
                // with up is zero and both normalize to zero, so the line is drawn straight.
                Vector3 side = Vector3.Cross((b - a).normalized, Vector3.up).normalized;
                Vector3 arm = Vector3.Cross(side, (b - a).normalized).normalized;
                float distance = (b - a).magnitude;
                // Jitter scales with length: a 3 m arc may kink up to 0.36 m along each of side
                // and arm.
                float kink = distance * 0.12f;
                for (int p = 0; p < line.positionCount; p++)
                {
                    float t = p / (float)(line.positionCount - 1);
                    // sin(t·π) is 0 at t = 0 and t = 1 and 1 at the middle, so both ends stay on
                    // their points and the middle wanders most.
                    float pinched = Mathf.Sin(t * Mathf.PI);
                    line.SetPosition(p, Vector3.Lerp(a, b, t) + (side * Random.Range(-1f, 1f) + arm * Random.Range(-1f, 1f)) * kink * pinched);
                }
            }
            else
            {
                line.enabled = false;
                if (now < next) continue;
                // The gap before the next arc is 0.15–0.4 s while attacking and 0.15–1.2 s
                // otherwise.
                next = now + Random.Range(0.15f, attacking ? 0.4f : 1.2f);
                Transform source = points[Random.Range(0, points.Count)];
                // Candidates are the other points within reach, compared as squared distances.
                // Ordering by Random.value picks one at random.
                Transform target = points.Where(p => p != source && (p.position - source.position).sqrMagnitude < reach * reach)
                    .OrderBy(_ => Random.value).FirstOrDefault();
                // With no neighbour in reach the slot stays free, but the timer has already moved
                // on.
                if (target == null) continue;
                // Width scales with reach: reach 3 gives 0.04–0.09, and reach 6 doubles it.
                line.widthMultiplier = Random.Range(0.04f, 0.09f) * reach / 3f;
                line.enabled = true;
                // The arc lives 0.08–0.2 s.
                arcs[i] = (line, source, target, now + Random.Range(0.08f, 0.2f));
            }
        }
    }
}
