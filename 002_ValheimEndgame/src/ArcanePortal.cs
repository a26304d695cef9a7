/*
 * Sets up two kinds of room behaviour when a room is built: paired teleport gates found under the
 * room's ArcanePortals child, and a statue head in one specific room that turns toward a run
 * participant. Each type's static Configure receives the room object, its run and its room index,
 * and adds components to the room. A gate teleports the local player to its partner marker and
 * flags that player on the far gate, so landing there does not send them straight back. The statue
 * copies its mesh into a two-bone skin. Every half second it reads the target that the run owner
 * stores in the run's hazard data, and each frame it eases the head toward that target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEndgame;

public sealed class ArcanePortal : MonoBehaviour, Hoverable
{
    /// <summary>
    /// The gate effect is visible only while the local player is within 12 units.
    /// </summary>
    const float ShowDistance = 12f;
    /// <summary>
    /// A flagged arrival is released once they are more than 4 units away and not mid-teleport.
    /// </summary>
    const float ReleaseDistance = 4f;
    public RoomRun Run;
    public Transform Destination;
    public int RoomIndex = -1;
    /// <summary>
    /// Players who just came in through the partner gate; entering this gate while in the set does
    /// nothing. Only the local player is ever added, because only the local player passes the check
    /// in OnTriggerEnter.
    /// </summary>
    private readonly HashSet<Player> arrived = new();
    private GameObject effect;
    private AudioSource loop;

    public string GetHoverName() => "Arcane gate";
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        return Localization.instance.Localize(GetHoverName() + "\nStep through");
    }

    private void Update()
    {
        // Attach always creates the effect, so a null effect means the gate was not built by
        // Configure. This early return also skips releasing arrivals below.
        if (effect == null) return;
        // Show the gate effect only when the local player is near; the portal is otherwise quiet.
        Player player = Player.m_localPlayer;
        bool near = player != null && Vector3.Distance(player.transform.position, transform.position) <= ShowDistance;
        // Acts only when visibility changes, so SetActive and Play are not called every frame.
        if (effect.activeSelf != near)
        {
            effect.SetActive(near);
            if (near)
            {
                // The audio source is looked up the first time the effect is shown; passing true
                // also searches children that are inactive.
                if (loop is null)
                {
                    loop = effect.GetComponentInChildren<AudioSource>(true);
                }

                // The sound is started again on each show, because deactivating the effect object
                // stops it.
                if (loop != null && !loop.isPlaying)
                {
                    loop.Play();
                }
            }
        }

        // Destroyed players are dropped. A player who is still teleporting is kept even when far
        // away, so the flag survives until they have landed and then walked off.
        if (arrived.Count > 0)
        {
            // Arrivals may use this gate again once they have walked away from it.
            arrived.RemoveWhere(player => player == null || (!player.IsTeleporting() &&
                Vector3.Distance(player.transform.position, transform.position) > ReleaseDistance));
        }
    }

    /// <summary>
    /// Each client teleports only its own player; other players' bodies entering the trigger are
    /// ignored.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (Destination == null) return;
        Player player = other.GetComponentInParent<Player>();
        if (player == null || player != Player.m_localPlayer) return;
        if (player.IsTeleporting() || arrived.Contains(player)) return;
        // The player is flagged on the far gate before teleporting. Otherwise they would land
        // inside its trigger and be sent straight back.
        ArcanePortal far = Destination.GetComponent<ArcanePortal>();
        if (far != null) far.arrived.Add(player);
        player.TeleportTo(Destination.position, Destination.rotation, false);
    }

    /// <summary>
    /// Leaving the trigger volume releases an arrival at once; the distance rule in Update is the
    /// second way out.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        Player player = other.GetComponentInParent<Player>();
        if (player != null) arrived.Remove(player);
    }

    /// <summary>
    /// Reads the marker children and gives each marker that has a partner name a gate aimed at that
    /// partner. Hall_A and Hall_B each get a gate to the other. Stair_From gets a gate to Stair_To,
    /// but Stair_To has no partner, so it stays a one-way exit. Duplicate names throw, and so does
    /// a named partner that is missing.
    /// </summary>
    internal static void Configure(GameObject room, RoomRun run, int roomIndex)
    {
        // Room prefabs author portal pairs as named markers.
        Transform portals = room.transform.Find("ArcanePortals");
        if (portals == null) return;
        Dictionary<string, Transform> markers = new(StringComparer.Ordinal);
        foreach (Transform marker in portals)
        {
            if (markers.ContainsKey(marker.name))
            {
                throw new InvalidOperationException("Duplicate arcane portal marker: " + marker.name);
            }

            markers.Add(marker.name, marker);
        }

        foreach (KeyValuePair<string, Transform> pair in markers)
        {
            string otherName = Partner(pair.Key);
            // Names without a recognised suffix, and _To markers, are skipped; they can only be
            // destinations.
            if (otherName == null) continue;
            if (!markers.TryGetValue(otherName, out Transform destination))
            {
                throw new InvalidOperationException("Arcane portal " + pair.Key +
                    " has no " + otherName + " marker.");
            }

            Attach(pair.Value, destination, run, roomIndex);
            // Each partner creates the outbound half. Do not create it here too, or
            // every A-side marker receives two trigger components.
        }
    }

    /// <summary>
    /// Maps a marker name to the marker it leads to. "_From" is 5 characters, so "Gate_From"
    /// becomes "Gate_To". "_A" and "_B" swap, so "Hall_A" gives "Hall_B" and back. Any other name
    /// gives null.
    /// </summary>
    private static string Partner(string name)
    {
        if (name.EndsWith("_From", StringComparison.Ordinal))
        {
            return name.Substring(0, name.Length - 5) + "_To";
        }
        if (name.EndsWith("_A", StringComparison.Ordinal)) return name.Substring(0, name.Length - 2) + "_B";
        if (name.EndsWith("_B", StringComparison.Ordinal)) return name.Substring(0, name.Length - 2) + "_A";
        return null;
    }

    /// <summary>
    /// Turns a marker into a working gate: a 3×3×1 trigger box on the character_trigger layer, plus
    /// a visual that starts hidden until Update sees the local player nearby.
    /// </summary>
    private static void Attach(Transform marker, Transform destination, RoomRun run, int roomIndex)
    {
        ArcanePortal portal = marker.gameObject.AddComponent<ArcanePortal>();
        portal.Run = run;
        portal.Destination = destination;
        portal.RoomIndex = roomIndex;
        marker.gameObject.layer = LayerMask.NameToLayer("character_trigger");
        BoxCollider trigger = marker.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(3f, 3f, 1f);
        portal.effect = RoomPortalAssets.CreateVisual(marker);
        portal.effect.SetActive(false);
    }
}

sealed class GroveDeerTracking : MonoBehaviour
{
    /// <summary>
    /// The head turns at most 6° left or right and 3° up or down from its rest pose, at 2° per
    /// second.
    /// </summary>
    const float MaximumYaw = 6f;
    const float MaximumPitch = 3f;
    const float DegreesPerSecond = 2f;
    RoomRun run;
    int roomIndex;
    Transform deer;
    Transform head;
    Player target;
    Mesh skin;
    /// <summary>
    /// Rest direction from the head toward the room centre, in deer space; target angles are
    /// measured against it.
    /// </summary>
    Vector3 referenceDirection;
    string targetKey = "";
    /// <summary>
    /// refreshIn counts down to the next target check; yaw and pitch are the current eased head
    /// angles.
    /// </summary>
    float refreshIn, yaw, pitch;

    internal static void Configure(GameObject room, RoomRun run, int index)
    {
        EndgameRoom kit = room.GetComponent<EndgameRoom>();
        // Only the room with this ID gets a tracking statue; other rooms and a missing statue
        // leave nothing added.
        if (kit.RoomId != "uber_eikthyr_grove") return;
        const string path = "Blueprint/Interior/VE_EikthyrGroveDeer";
        Transform deer = room.transform.Find(path);
        if (deer == null) return;
        GroveDeerTracking tracking = deer.gameObject.AddComponent<GroveDeerTracking>();
        tracking.run = run;
        tracking.roomIndex = index;
        // One key per room index, so two rooms of this kind do not share a target.
        tracking.targetKey = "VE_DeerTarget_" + index;
        tracking.deer = deer;
        // The reference point is one unit above the room origin.
        tracking.BuildRig(room.transform.position + Vector3.up);
    }

    void BuildRig(Vector3 roomCentre)
    {
        Transform model = deer.Find("model");
        MeshFilter filter = model == null ? null : model.GetComponent<MeshFilter>();
        MeshRenderer renderer = model == null ? null : model.GetComponent<MeshRenderer>();
        // Reading the vertices requires a readable mesh; without one, the component disables
        // itself and the statue stays static.
        if (model == null || filter == null || renderer == null || filter.sharedMesh == null ||
            !filter.sharedMesh.isReadable)
        {
            Debug.LogWarning("[Valheim Endgame] Grove deer tracking requires the readable authored statue mesh.");
            enabled = false;
            return;
        }

        head = new GameObject("Grove Deer Head").transform;
        head.SetParent(deer, false);
        // Between the two eyes.
        head.localPosition = new Vector3(-0.0103655f, 1.35f, 0.95f);
        // Taken before any rotation, so zero yaw and pitch mean looking at the room centre.
        referenceDirection = deer.InverseTransformDirection(roomCentre - head.position).normalized;
        foreach (string eyeName in new[] { "Left Eye", "Right Eye" })
        {
            Transform eye = deer.Find(eyeName);
            // Eyes are reparented with their world pose kept, so they move with the head.
            if (eye != null) eye.SetParent(head, true);
        }

        // A dedicated server stops here with only the head transform; lights and the skinned mesh
        // exist only where they are drawn.
        if (ZNet.instance.IsDedicated()) return;
        AddEyeLight(head.Find("Left Eye"));
        AddEyeLight(head.Find("Right Eye"));

        // Works on a copy so the shared mesh asset is left untouched.
        skin = Instantiate(filter.sharedMesh);
        skin.name = "Grove deer head rig";
        Vector3[] vertices = skin.vertices;
        Vector3[] normals = skin.normals;
        Vector4[] tangents = skin.tangents;
        BoneWeight[] weights = new BoneWeight[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Vertices move from model space into deer space, so the deer can be the root bone
            // with an identity bind pose.
            Vector3 deerSpace = deer.InverseTransformPoint(model.TransformPoint(vertices[i]));
            vertices[i] = deerSpace;
            // Normals and tangents are converted only when there is one per vertex; tangents keep
            // their w handedness sign.
            if (normals.Length == vertices.Length)
            {
                normals[i] = deer.InverseTransformDirection(model.TransformDirection(normals[i])).normalized;
            }

            if (tangents.Length == vertices.Length)
            {
                Vector3 tangent = deer.InverseTransformDirection(
                    model.TransformDirection(tangents[i])).normalized;
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[i].w);
            }

            // Height weight ramps from 0 at y 1.25 to 1 at y 1.6. Example: a vertex at y 1.425 and
            // z 0.9 gets 0.5 from height and 1 from depth, so it follows the head by half. Any
            // vertex below y 1.25 stays fully on the deer.
            float neck = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.25f, 1.6f, deerSpace.y));
            // Only the upper front of the statue follows the head.
            neck *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.75f, deerSpace.z));
            weights[i] = new BoneWeight
            {
                boneIndex0 = 0,
                weight0 = 1f - neck,
                boneIndex1 = 1,
                weight1 = neck
            };
        }

        skin.boneWeights = weights;
        skin.vertices = vertices;
        skin.normals = normals;
        skin.tangents = tangents;
        skin.RecalculateBounds();
        // Vertices are in the deer's space, so the root bind pose is identity.
        skin.bindposes = new[] { Matrix4x4.identity, head.worldToLocalMatrix * deer.localToWorldMatrix };

        GameObject copy = new GameObject("Tracked Statue Mesh");
        copy.transform.SetParent(deer, false);
        SkinnedMeshRenderer skinned = copy.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = skin;
        skinned.sharedMaterials = renderer.sharedMaterials;
        skinned.bones = new[] { deer, head };
        skinned.rootBone = deer;
        skinned.quality = SkinQuality.Bone2;
        Bounds bounds = skin.bounds;
        // Expanded by 0.6 so the turned head is not culled at the edge of the rest bounds.
        bounds.Expand(0.6f);
        skinned.localBounds = bounds;
        skinned.shadowCastingMode = renderer.shadowCastingMode;
        skinned.receiveShadows = renderer.receiveShadows;
        renderer.enabled = false;
        // Put the skinned copy in place of the hidden renderer in the LOD group.
        LODGroup lodGroup = GetComponent<LODGroup>();
        if (lodGroup != null)
        {
            LOD[] lods = lodGroup.GetLODs();
            for (int l = 0; l < lods.Length; l++)
            {
                for (int r = 0; r < lods[l].renderers.Length; r++)
                {
                    if (lods[l].renderers[r] == renderer) lods[l].renderers[r] = skinned;
                }
            }

            // GetLODs returns a copy, so the edited array takes effect only through SetLODs.
            lodGroup.SetLODs(lods);
            lodGroup.RecalculateBounds();
        }
    }

    static void AddEyeLight(Transform eye)
    {
        if (eye == null) return;
        Renderer glass = eye.GetComponent<Renderer>();
        if (glass != null && glass.sharedMaterial != null)
        {
            Material material = glass.sharedMaterial;
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(1.8f, 4.2f, 6f));
        }

        // A shadowless per-pixel point light at each eye.
        Light light = eye.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.45f, 0.75f, 1f);
        light.intensity = 2.5f;
        light.range = 14f;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
    }

    /// <summary>
    /// A player the head may follow: alive, a run participant, and standing inside the run's active
    /// room.
    /// </summary>
    bool Eligible(Player player) =>
        player != null && !player.IsDead() && run.IsParticipant(player.GetPlayerID()) &&
        run.ContainsActiveRoom(player.transform.position);

    void Update()
    {
        // Waits until the rig exists and the run is networked.
        if (head == null || run == null || run.NetworkId == ZDOID.None) return;
        refreshIn -= Time.deltaTime;
        if (refreshIn > 0f) return;
        // Target checks run twice per second.
        refreshIn = .5f;
        // Tracking happens only while the run is in this room and in Starting or Active.
        bool active = run.RoomIndex == roomIndex && run.State is RoomState.Starting or RoomState.Active;
        // The owner books the target in the shared key so every client turns
        // the head toward the same player.
        long bookedFor = run.HazardData.GetLong(targetKey);
        // Every client, the owner included, follows the booked ID only while that player is still
        // eligible here; otherwise target stays null and the head returns to rest.
        target = null;
        if (active)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player.GetPlayerID() == bookedFor && Eligible(player))
                {
                    target = player;
                    break;
                }
            }
        }
        // Non-owners stop here. The owner keeps a booked target that is still valid, and otherwise
        // books a new one.
        if (!run.IsOwner || target != null) return;
        // Choosing the lowest player ID makes the choice deterministic. Example: booked 0,
        // eligible IDs 42 and 17 → 17 is written.
        Player lowestId = null;
        if (active)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!Eligible(player)) continue;
                if (lowestId == null || player.GetPlayerID() < lowestId.GetPlayerID()) lowestId = player;
            }
        }

        // 0 clears the booking when nobody is eligible; the key is written only when the value
        // changes.
        long booked = lowestId == null ? 0 : lowestId.GetPlayerID();
        if (booked != bookedFor) run.HazardData.Set(targetKey, booked);
        target = lowestId;
    }

    void LateUpdate()
    {
        if (head == null) return;
        // Without a valid target, both angles ease back to zero, which is the rest pose.
        float desiredYaw = 0f;
        float desiredPitch = 0f;
        if (target != null && Eligible(target))
        {
            Vector3 targetDirection = deer.InverseTransformDirection(
                target.GetCenterPoint() - head.position).normalized;
            // Yaw is Atan2(x, z) from deer forward. DeltaAngle wraps the difference to ±180 before
            // clamping. Example: reference 0° and target 20° gives +6°.
            float referenceYaw = Mathf.Atan2(referenceDirection.x, referenceDirection.z) * Mathf.Rad2Deg;
            float currentYaw = Mathf.Atan2(targetDirection.x, targetDirection.z) * Mathf.Rad2Deg;
            desiredYaw = Mathf.Clamp(Mathf.DeltaAngle(referenceYaw, currentYaw),
                -MaximumYaw, MaximumYaw);
            // Positive X rotation tilts the head down, so a target above gives a negative pitch.
            float referencePitch = Mathf.Asin(Mathf.Clamp(referenceDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
            float currentPitch = Mathf.Asin(Mathf.Clamp(targetDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
            desiredPitch = Mathf.Clamp(referencePitch - currentPitch,
                -MaximumPitch, MaximumPitch);
        }

        // At 2° per second, swinging across the full 6° takes 3 seconds.
        yaw = Mathf.MoveTowards(yaw, desiredYaw, DegreesPerSecond * Time.deltaTime);
        pitch = Mathf.MoveTowards(pitch, desiredPitch, DegreesPerSecond * Time.deltaTime);
        head.localRotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    void OnDestroy()
    {
        // The mesh copy made in BuildRig is not destroyed together with the GameObject, so it is
        // released here.
        if (skin != null) Destroy(skin);
    }
}
