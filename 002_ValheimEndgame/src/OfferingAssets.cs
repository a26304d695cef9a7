/*
 * Registers the encounter-event prefabs once Jotunn reports that vanilla prefabs are available. It
 * adds one offering item per event definition, the horde monolith, ice shell and sound prefabs
 * from an embedded bundle, and a blue marker prefab for the test event. Register unsubscribes
 * itself only at the very end, so it runs once when it succeeds.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

/// <summary>Creates encounter-event prefabs when Valheim's prefab database is ready.</summary>
internal static class OfferingAssets
{
    internal static void Register()
    {
        FrostShards.Register();
        foreach (EncounterEvent encounterEvent in EncounterEvents.All) RegisterOffering(encounterEvent);
        FrozenHordeAssets.Load();
        RegisterMarker();
        BuffShrineEvent.Register();
        RegisterHordeAssets();
        // If any earlier step throws, this line is never reached and the handler stays subscribed.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    private static void RegisterHordeAssets()
    {
        using (Stream stream = typeof(OfferingAssets).Assembly.GetManifestResourceStream("ValheimEndgame.events")
            ?? throw new InvalidOperationException("Encounter event asset bundle is missing."))
        using (MemoryStream buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            // The stream is copied to a byte array because LoadFromMemory takes bytes; the finally
            // below unloads the bundle with false, so loaded assets stay usable.
            AssetBundle bundle = AssetBundle.LoadFromMemory(buffer.ToArray())
                ?? throw new InvalidOperationException("Cannot load the event bundle.");
            try
            {
                GameObject monolith = bundle.LoadAsset<GameObject>("ve_event_horde_monolith")
                    ?? throw new InvalidOperationException("Horde monolith prefab is missing.");
                // Components are added to the bundle asset itself rather than a clone, and the
                // prefab is registered with reference fixing turned on.
                monolith.AddComponent<EncounterEventObject>();
                monolith.AddComponent<FrozenHordeMonolith>();
                monolith.AddComponent<FrozenHordePillarIce>();
                monolith.AddComponent<FrozenHordePillarRunes>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(monolith, true));
                GameObject ice = bundle.LoadAsset<GameObject>("ve_event_horde_ice") ?? throw new InvalidOperationException("Horde ice prefab is missing.");
                ice.AddComponent<EncounterEventObject>();
                ice.AddComponent<FrozenHordeShell>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(ice, true));
                // The sounds are stored in static fields for later use; they remain valid after
                // the bundle is unloaded without destroying its assets.
                FrozenHordeSounds.StartSound = LoadSound(bundle, "sfx_ve_horde_start");
                FrozenHordeSounds.IceBreakSound = LoadSound(bundle, "sfx_ve_horde_icebreak");
                FrozenHordeSounds.RuneLoopSound = LoadSound(bundle, "sfx_ve_pillar_runes_loop");
            }
            finally { bundle.Unload(false); }
        }
    }

    private static GameObject LoadSound(AssetBundle bundle, string name)
        => bundle.LoadAsset<GameObject>(name) ?? throw new InvalidOperationException("Horde sound prefab is missing: " + name);

    private static void RegisterOffering(EncounterEvent definition)
    {
        GameObject offering = PrefabManager.Instance.CreateClonedPrefab(definition.OfferingPrefab, definition.OfferingBase)
            ?? throw new InvalidOperationException($"Offering base prefab unavailable: {definition.OfferingBase}");
        ItemDrop.ItemData data = offering.GetComponent<ItemDrop>().m_itemData;
        // Pointing the drop prefab at the clone makes a dropped offering spawn as the offering
        // itself, not as its base item.
        data.m_dropPrefab = offering;
        // The token is built from the event id: for "test_marker" the item name becomes
        // "$item_endgame_offering_test_marker", with "_description" appended for its description.
        string key = "item_endgame_offering_" + definition.Id;
        data.m_shared.m_name = "$" + key;
        data.m_shared.m_description = "$" + key + "_description";
        // Offerings stack to 10 and may pass through portals.
        data.m_shared.m_maxStackSize = 10;
        data.m_shared.m_teleportable = true;
        // Only English text is added, with placement instructions appended to each description.
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
        {
            [key] = definition.OfferingName,
            [key + "_description"] = definition.OfferingDescription + "\nPlace it in a room altar's offering slot beside a tablet. Activation consumes it."
        });
        // A rejected item stops registration with an exception.
        if (!ItemManager.Instance.AddItem(new CustomItem(offering, true)))
            throw new InvalidOperationException($"Offering registration failed: {definition.OfferingPrefab}");
    }

    private static void RegisterMarker()
    {
        GameObject marker = PrefabManager.Instance.CreateClonedPrefab(MarkerTestEvent.MarkerPrefab, "piece_groundtorch_blue")
            ?? throw new InvalidOperationException("Event marker base prefab unavailable: piece_groundtorch_blue");
        // Removes the building, fire and piece behaviours, skipping any the base prefab lacks, so
        // the marker cannot be built over, damaged or refuelled.
        foreach (MonoBehaviour behaviour in new MonoBehaviour[]
        {
            marker.GetComponent<WearNTear>(), marker.GetComponent<Fireplace>(), marker.GetComponent<Piece>()
        })
            if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
        // Children named _enabled and _enabled_high are switched on directly so the torch looks
        // lit with its Fireplace gone.
        foreach (Transform child in marker.GetComponentsInChildren<Transform>(true))
            if (child.name == "_enabled" || child.name == "_enabled_high") child.gameObject.SetActive(true);
        // This assumes the base torch has a ZNetView; persistence keeps placed markers saved with
        // the world.
        marker.GetComponent<ZNetView>().m_persistent = true;
        marker.AddComponent<EncounterEventObject>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(marker, false));
    }
}

/// <summary>Marks encounter-event prefabs.</summary>
internal sealed class EncounterEventObject : MonoBehaviour { }
