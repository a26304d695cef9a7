// Stand-in for the game's own start of a world: the game's prefabs are blank placeholders (only the
// components the plugins read), made once per process as the game loads its assets once; each world
// start builds ZNet with a world (the server loads it), ZNetScene and ObjectDB over those prefabs,
// the music, audio and environment managers, the game camera, the zone system, HUD, console, map, inventory screen, shop and texts window, and spawns the local
// player with a hammer.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class StandInWorld
{
    private static GameObject _root;
    private static GameObject _prefabs;
    private static List<GameObject> _items;
    private static List<GameObject> _scenePrefabs;

    /// <summary>Makes a blank placeholder prefab under an inactive holder, so its behaviours do not run.</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_prefabs.transform, false);
        foreach (Type type in components)
        {
            prefab.AddComponent(type);
        }
        return prefab;
    }

    private static GameObject Item(string name, string displayName, ItemDrop.ItemData.ItemType type, int maxStack, float weight)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = displayName;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero) };
        return prefab;
    }

    private static void LoadAssets()
    {
        _prefabs = new GameObject("_Prefabs");
        _prefabs.SetActive(false);
        Object.DontDestroyOnLoad(_prefabs);

        GameObject hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        GameObject table = new GameObject(Jotunn_HammerTable);
        table.transform.SetParent(hammer.transform, false);
        PieceTable pieceTable = table.AddComponent<PieceTable>();
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable;
        var items = new List<GameObject>
        {
            Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0.01f),
            Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 2f),
            Item("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f),
            Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, 1f),
            Item("SpearFlint", "$item_spear_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1f),
            Item("LeatherScraps", "$item_leatherscraps", ItemDrop.ItemData.ItemType.Material, 50, 0.5f),
            hammer,
        };
        items.Single(i => i.name == "Bow").GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Bows;
        items.Single(i => i.name == "SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Spears;

        GameObject player = Prefab("Player", typeof(ZNetView), typeof(Player), typeof(PlayerController), typeof(CapsuleCollider), typeof(Rigidbody), typeof(ZSyncTransform));
        GameObject tombstone = Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone), typeof(BoxCollider));
        tombstone.GetComponent<Container>().m_width = 8;
        tombstone.GetComponent<Container>().m_height = 4;
        GameObject guardStone = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea), typeof(WearNTear));
        guardStone.GetComponent<Piece>().m_name = "$piece_guardstone";
        guardStone.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 1 } };
        GameObject workbench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
        workbench.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = items[1].GetComponent<ItemDrop>(), m_amount = 10 } };
        pieceTable.m_pieces.Add(workbench);
        pieceTable.m_pieces.Add(guardStone);
        var prefabs = new List<GameObject>
        {
            player, tombstone, guardStone, workbench,
            Prefab("Haldor", typeof(ZNetView), typeof(Trader), typeof(CapsuleCollider)),
            Prefab("Karve", typeof(ZNetView), typeof(Piece), typeof(Ship)),
            Prefab("Cart", typeof(ZNetView), typeof(Piece), typeof(Vagon)),
            Prefab("demister_ball", typeof(ZNetView)),
        };
        LoadEndgameAssets(items, prefabs, guardStone);
        prefabs.AddRange(items);
        // The ship and the cart are hammer pieces; a ship's hover text comes from its controls, a child.
        GameObject karve = prefabs.Single(p => p.name == "Karve");
        new GameObject("controls", typeof(ShipControlls)).transform.SetParent(karve.transform, false);
        pieceTable.m_pieces.Add(karve);
        pieceTable.m_pieces.Add(prefabs.Single(p => p.name == "Cart"));
        _items = items;
        _scenePrefabs = prefabs;
    }

    /// <summary>Makes the children of a path under a prefab; the last one gets the components.</summary>
    private static GameObject Child(GameObject prefab, string path, params Type[] components)
    {
        Transform parent = prefab.transform;
        foreach (string part in path.Split('/'))
        {
            Transform child = parent.Find(part) ?? new GameObject(part).transform;
            child.SetParent(parent, false);
            parent = child;
        }
        foreach (Type type in components)
        {
            parent.gameObject.AddComponent(type);
        }
        return parent.gameObject;
    }

    /// <summary>
    /// The game's prefabs that Valheim Endgame clones or looks up when the game's prefabs and
    /// locations become available, with only the components, children and values it reads.
    /// </summary>
    private static void LoadEndgameAssets(List<GameObject> items, List<GameObject> prefabs, GameObject guardStone)
    {
        foreach (string name in new[] { "DvergrKey", "DvergrKeyFragment", "Crystal", "SurtlingCore", "FreezeGland", "Feathers", "Upgrader0Weapon", "Upgrader0Armor" })
        {
            items.Add(Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50, 1f));
        }
        // A totem shows a trophy's "attach" visual, sized by its mesh.
        foreach (string name in new[] { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen",
            "TrophyFader", "TrophySkeleton", "TrophyHare", "TrophyGoblinBrute", "TrophyDvergr", "TrophyTick",
            "TrophySGolem", "TrophyCultist_Hildir", "TrophyCharredMage", "TrophySurtling", "TrophyFenring", "TrophySeekerBrute" })
        {
            GameObject trophy = Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, 20, 1f);
            Child(trophy, "attach", typeof(MeshRenderer)).GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 0.5f);
            items.Add(trophy);
        }
        // The Elder's curse shows the ancient seed's "attach" visual over the cursed player.
        GameObject seed = Item("AncientSeed", "$item_ancientseed", ItemDrop.ItemData.ItemType.Material, 50, 1f);
        Child(seed, "attach");
        items.Add(seed);
        foreach (string name in new[] { "Eikthyr_antler", "dragon_spit_shotgun", "gd_king_scream" })
        {
            items.Add(Item(name, name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1f));
        }
        foreach (string name in new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "Neck", "TentaRoot",
            "staff_greenroots_tentaroot", "SeekerBrood", "Seeker", "Blob", "BlobElite", "Hatchling", "Tick", "Charred_Melee_Fader", "Charred_Archer_Fader",
            "SeekerBrute", "GoblinBrute", "FallenWarrior" })
        {
            prefabs.Add(Prefab(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CapsuleCollider), typeof(Rigidbody)));
        }
        // A boss's model: its animator and the skin renderer that its Ascendant look names, with a mesh and a root bone.
        foreach (string name in new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" })
        {
            GameObject visual = Child(prefabs.Single(p => p.name == name), "Visual", typeof(Animator));
            SkinnedMeshRenderer skin = Child(visual, "Body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = "Body" };
            skin.rootBone = visual.transform;
            // Its network animation sends the animations of its attacks to that animator.
            prefabs.Single(p => p.name == name).AddComponent<ZSyncAnimation>();
        }
        // The Elder screams with its own weapon.
        prefabs.Single(p => p.name == "gd_king").GetComponent<Humanoid>().m_defaultItems = new[] { items.Single(i => i.name == "gd_king_scream") };
        GameObject ragdoll = Prefab("eikthyr_ragdoll", typeof(ZNetView), typeof(Ragdoll));
        prefabs.Single(p => p.name == "Eikthyr").GetComponent<Humanoid>().m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
        prefabs.Add(ragdoll);
        foreach (string name in new[] { "fx_fireskeleton_nova", "fx_fenring_icenova", "staff_fireball_projectile", "fx_fireball_staff_explosion",
            "staff_iceshard_projectile", "fx_iceshard_hit", "Mistile", "fx_DvergerMage_Mistile_attack", "fx_eikthyr_stomp", "vfx_mistlands_mist",
            "DvergerStaffFire_clusterbomb_aoe", "SeekerEgg" })
        {
            prefabs.Add(Prefab(name));
        }
        prefabs.Add(Prefab("skeleton_firenova_aoe", typeof(Aoe)));
        prefabs.Add(Prefab("FenringIceNova_aoe", typeof(Aoe)));
        GameObject fireHit = Prefab("fx_DvergerMage_Fire_hit");
        Child(fireHit, "sfx");
        prefabs.Add(fireHit);
        prefabs.Add(Prefab("Rock_3", typeof(MeshRenderer)));
        // A trap is set off through its trigger collider.
        GameObject trap = Prefab("piece_trap_troll", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Trap), typeof(BoxCollider));
        trap.GetComponent<BoxCollider>().isTrigger = true;
        prefabs.Add(trap);
        prefabs.Add(Prefab("piece_Charred_Balista", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Turret)));
        prefabs.Add(Prefab("piece_groundtorch_blue", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Fireplace)));
        GameObject marble = Prefab("blackmarble_1x1", typeof(MeshRenderer));
        marble.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "blackmarble" };
        prefabs.Add(marble);
        GameObject demister = Prefab("dverger_demister_large");
        Child(demister, "_enabled/energy", typeof(ParticleSystem));
        Child(demister, "_enabled/sparcs_front", typeof(ParticleSystem));
        prefabs.Add(demister);
        // The ward's range ring is made of segments.
        GameObject segment = Prefab("AreaMarkerSegment", typeof(MeshRenderer));
        segment.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "AreaMarker" };
        Child(guardStone, "AreaMarker", typeof(CircleProjector)).GetComponent<CircleProjector>().m_prefab = segment;
        prefabs.Add(Prefab("dungeon_queen_door", typeof(ZNetView), typeof(Door)));
        prefabs.Add(Prefab("RuneStone_Mistlands_bosshint", typeof(RuneStone)));
        // A game sound on the SFX mixer group that the Frozen Horde's own sounds borrow.
        prefabs.Add(Prefab("sfx_rock_destroyed", typeof(AudioSource)));
        prefabs.Last().GetComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        // A placed location is a proxy network object holding the location's hash; the map room altar reads it.
        prefabs.Add(Prefab("LocationProxy", typeof(ZNetView), typeof(LocationProxy)));
        GameObject portal = Prefab("portal_wood");
        Child(portal, "_target_found_red/SFX", typeof(AudioSource));
        prefabs.Add(portal);
        foreach (string path in new[] { "offeraltar_deer/altar", "goblinking_totemholder/socket" })
        {
            string[] names = path.Split('/');
            GameObject holder = Prefab(names[0]);
            Child(holder, names[1], typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshFilter>().sharedMesh = new Mesh { name = names[1], vertices = new Vector3[3] };
            prefabs.Add(holder);
        }
        // The start platform: a boss stone whose item stand is on the platform's network object, and its mesh.
        GameObject platform = Prefab("StartPlatform", typeof(ZNetView), typeof(ItemStand), typeof(BossStone));
        platform.GetComponent<BossStone>().m_itemStand = platform.GetComponent<ItemStand>();
        GameObject disc = Child(platform, "mesh", typeof(MeshFilter), typeof(MeshRenderer));
        disc.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "mesh" };
        platform.GetComponent<BossStone>().m_mesh = disc.GetComponent<MeshRenderer>();
        prefabs.Add(platform);
        // The Valkyrie that the player prefab calls for a ride.
        GameObject valkyrie = Prefab("Valkyrie", typeof(ZNetView), typeof(Valkyrie));
        prefabs.Single(p => p.name == "Player").GetComponent<Player>().m_valkyrie = new SoftReferenceableAssets.SoftReference<GameObject>(valkyrie);
        prefabs.Add(valkyrie);
        // Blank game effects: the Uber bosses' local visuals (the fire phase's flames, the guardians' shield and its break, a nest's link
        // to its boss), the Elder curse's burst and root, the boss healer's heal and end, the Elder's teleport, the Frozen Horde's
        // thaw and shatter; the portal's opening sound is its SFX child.
        foreach (string name in new[] { "vfx_Burning", "vfx_GoblinShield", "fx_GoblinShieldBreak", "vfx_ExtensionConnection", "vfx_BombBlob_explode_poison",
            "sfx_oozebomb_explode", "fx_Immobilize", "vfx_Potion_health_medium", "vfx_blob_frost_death", "vfx_ghost_death", "fx_frostcloud", "vfx_frozengd_destroyed" })
        {
            prefabs.Add(Prefab(name));
        }
        GameObject portalOpened = Prefab("fx_portal_connected");
        Child(portalOpened, "SFX");
        prefabs.Add(portalOpened);
        // The bolt the ballista shoots, a network projectile.
        GameObject bolt = Prefab("Charred_Balista_bolt", typeof(ZNetView), typeof(Projectile));
        prefabs.Single(p => p.name == "piece_Charred_Balista").GetComponent<Turret>().m_projectile = bolt;
        prefabs.Add(bolt);
        // Music the game streams by name.
        new AudioClip { name = "Ashland - Fortress" };
    }

    /// <summary>Starts a world named "standin"; worldUid keeps a world's identity across restarts.</summary>
    public static void Start(long worldUid = 4242L, bool server = true)
    {
        Stop();
        if (_prefabs == null)
        {
            LoadAssets();
        }
        _root = new GameObject("_GameMain");

        GameObject objectDb = new GameObject("ObjectDB");
        objectDb.SetActive(false);
        objectDb.transform.SetParent(_root.transform, false);
        ObjectDB db = objectDb.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(_items);
        // The game's Fuling shaman shield, which encounter creatures can spawn with.
        SE_Shield shamanShield = ScriptableObject.CreateInstance<SE_Shield>();
        shamanShield.name = "GoblinShaman_shield";
        shamanShield.m_ttl = 10f;
        db.m_StatusEffects.Add(shamanShield);
        objectDb.SetActive(true);

        ZNet.m_isServer = server;
        ZNet.m_world = new World { m_name = "standin", m_uid = worldUid, m_seedName = "standin" };
        GameObject net = new GameObject("ZNet");
        net.transform.SetParent(_root.transform, false);
        net.AddComponent<ZNet>();

        GameObject scene = new GameObject("ZNetScene");
        scene.SetActive(false);
        scene.transform.SetParent(_root.transform, false);
        scene.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(_scenePrefabs);
        scene.SetActive(true);

        // The music manager as the game's prefab holds it, with the source it plays its music into.
        GameObject music = new GameObject("MusicMan", typeof(AudioSource));
        music.transform.SetParent(_root.transform, false);
        music.AddComponent<MusicMan>();
        // The game camera on the camera the game renders with.
        GameObject camera = new GameObject("GameCamera", typeof(Camera));
        camera.transform.SetParent(_root.transform, false);
        camera.AddComponent<GameCamera>();
        foreach (Type type in new[] { typeof(ZoneSystem), typeof(Game), typeof(MessageHud), typeof(Minimap), typeof(Console), typeof(Chat), typeof(AudioMan) })
        {
            GameObject go = new GameObject(type.Name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent(type);
        }
        // The environment manager as the game's prefab holds it, with the environment encounter rooms name.
        GameObject weather = new GameObject("EnvMan");
        weather.SetActive(false);
        weather.transform.SetParent(_root.transform, false);
        weather.AddComponent<EnvMan>().m_environments.Add(new EnvSetup { m_name = "Crypt" });
        weather.SetActive(true);
        Minimap.instance.m_largeRoot = new GameObject("large", typeof(RectTransform));
        Minimap.instance.m_largeRoot.transform.SetParent(Minimap.instance.transform, false);
        BuildHud();
        BuildInventoryGui();
        BuildStoreGui();
        BuildTextsDialog();
        SpawnLocalPlayer(Vector3.zero);
    }

    private const string Jotunn_HammerTable = "_HammerPieceTable";

    /// <summary>The HUD as the game's prefab holds it: its fields are set before it wakes.</summary>
    private static void BuildHud()
    {
        GameObject go = new GameObject("Hud");
        go.SetActive(false);
        go.transform.SetParent(_root.transform, false);
        Hud hud = go.AddComponent<Hud>();
        hud.m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        hud.m_rootObject.transform.SetParent(go.transform, false);
        hud.m_healthText = new GameObject("HealthText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        hud.m_healthText.transform.SetParent(hud.m_rootObject.transform, false);
        go.SetActive(true);
    }

    private static void BuildInventoryGui()
    {
        GameObject go = new GameObject("InventoryGui", typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        InventoryGui gui = go.AddComponent<InventoryGui>();
        gui.m_crafting = (RectTransform)new GameObject("Crafting", typeof(RectTransform)).transform;
        gui.m_crafting.SetParent(go.transform, false);
        foreach (string path in new[] { "Bkg", "TabsButtons/TabBorder", "RecipeList/Recipes", "Decription", "selected_frame/selected (1)" })
        {
            Transform parent = gui.m_crafting;
            foreach (string part in path.Split('/'))
            {
                Transform child = parent.Find(part) ?? new GameObject(part, typeof(RectTransform)).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            parent.gameObject.AddComponent<Image>();
        }
        gui.m_recipeDecription = new GameObject("RecipeDescription", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        gui.m_recipeDecription.transform.SetParent(gui.m_crafting, false);
        gui.m_craftButton = Button("CraftButton", gui.m_crafting);
        gui.m_tabCraft = Button("TabCraft", gui.m_crafting);
        gui.m_recipeListScroll = new GameObject("RecipeListScroll", typeof(RectTransform)).AddComponent<Scrollbar>();
        gui.m_recipeListScroll.transform.SetParent(gui.m_crafting, false);
        BuildCraftingParts(gui);
        gui.m_containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        gui.m_containerGrid.transform.SetParent(go.transform, false);
        gui.m_containerGrid.m_gridRoot = (RectTransform)gui.m_containerGrid.transform;
    }

    /// <summary>
    /// The crafting panel's artwork, titles, the player grid's slot element and the recipe row, which
    /// the altar panel copies.
    /// </summary>
    private static void BuildCraftingParts(InventoryGui gui)
    {
        Child(gui.m_crafting.gameObject, "Decription/requirements/res_bkg", typeof(RectTransform), typeof(Image));
        foreach (Image image in gui.m_crafting.GetComponentsInChildren<Image>(true))
        {
            image.sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        }
        gui.m_craftingStationName = Child(gui.m_crafting.gameObject, "StationName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        gui.m_recipeName = Child(gui.m_crafting.gameObject, "RecipeName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        GameObject templates = Child(gui.gameObject, "Templates");
        templates.SetActive(false);
        GameObject element = Child(templates, "InventoryElement", typeof(RectTransform), typeof(UITooltip), typeof(UIInputHandler));
        Child(element, "icon", typeof(RectTransform), typeof(Image));
        gui.m_playerGrid = Child(gui.gameObject, "PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        gui.m_playerGrid.m_elementPrefab = element;
        gui.m_recipeElementPrefab = Child(templates, "RecipeElement", typeof(RectTransform), typeof(Button));
        Child(gui.m_recipeElementPrefab, "icon", typeof(RectTransform), typeof(Image));
        Child(gui.m_recipeElementPrefab, "name", typeof(RectTransform), typeof(TextMeshProUGUI));
    }

    /// <summary>
    /// The shop window, closed: its heading, the goods list (a scroll area with a background and a
    /// row template: icon, name, price with its coin icon, selection frame, tooltip), the buy and
    /// sell buttons and the coin item prices are paid in.
    /// </summary>
    private static void BuildStoreGui()
    {
        GameObject go = new GameObject("Store", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(_root.transform, false);
        StoreGui store = go.AddComponent<StoreGui>();
        store.m_rootPanel = new GameObject("StorePanel", typeof(RectTransform), typeof(Image));
        store.m_rootPanel.transform.SetParent(go.transform, false);
        store.m_rootPanel.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        ((RectTransform)store.m_rootPanel.transform).sizeDelta = new Vector2(500, 600);
        GameObject heading = new GameObject("topic", typeof(RectTransform));
        heading.transform.SetParent(store.m_rootPanel.transform, false);
        heading.AddComponent<TextMeshProUGUI>().text = "$store_topic";
        GameObject list = new GameObject("ItemList", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        list.transform.SetParent(store.m_rootPanel.transform, false);
        ((RectTransform)list.transform).sizeDelta = new Vector2(300, 400);
        store.m_listRoot = (RectTransform)new GameObject("ListRoot", typeof(RectTransform)).transform;
        store.m_listRoot.SetParent(list.transform, false);
        list.GetComponent<ScrollRect>().verticalScrollbar = new GameObject("Scrollbar", typeof(RectTransform)).AddComponent<Scrollbar>();
        list.GetComponent<ScrollRect>().verticalScrollbar.transform.SetParent(list.transform, false);
        store.m_listElement = new GameObject("ItemElement", typeof(RectTransform), typeof(Image), typeof(UITooltip));
        store.m_listElement.transform.SetParent(go.transform, false);
        store.m_listElement.SetActive(false);
        store.m_listElement.AddComponent<Button>();
        foreach (string name in new[] { "icon", "coin icon", "selected" })
        {
            new GameObject(name, typeof(RectTransform), typeof(Image)).transform.SetParent(store.m_listElement.transform, false);
        }
        foreach (string name in new[] { "name", "price" })
        {
            GameObject text = new GameObject(name, typeof(RectTransform));
            text.transform.SetParent(store.m_listElement.transform, false);
            text.AddComponent<TextMeshProUGUI>();
        }
        store.m_buyButton = Button("BuyButton", store.m_rootPanel.transform);
        store.m_buyButton.gameObject.AddComponent<UITooltip>();
        store.m_sellButton = Button("SellButton", store.m_rootPanel.transform);
        store.m_tooltipAnchor = (RectTransform)store.m_rootPanel.transform;
        store.m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
        store.m_rootPanel.SetActive(false);
        go.SetActive(true);
    }

    /// <summary>The texts window (the compendium): its text area inside the frame.</summary>
    private static void BuildTextsDialog()
    {
        GameObject go = new GameObject("TextsDialog", typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        TextsDialog dialog = go.AddComponent<TextsDialog>();
        GameObject area = new GameObject("TextArea", typeof(RectTransform), typeof(ScrollRect));
        area.transform.SetParent(new GameObject("Texts_frame", typeof(RectTransform)).transform, false);
        area.transform.parent.SetParent(go.transform, false);
        dialog.m_textArea = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        dialog.m_textArea.transform.SetParent(area.transform, false);
    }

    private static Button Button(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Button button = go.AddComponent<Button>();
        GameObject label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        label.AddComponent<TextMeshProUGUI>();
        return button;
    }

    /// <summary>Spawns the local player from the Player prefab, with a hammer equipped.</summary>
    public static Player SpawnLocalPlayer(Vector3 position, long playerId = 1001L, string name = "Tester")
    {
        Game.instance.GetPlayerProfile().SetPlayerID(playerId, name);
        Player player = Game.instance.SpawnPlayer(position);
        ItemDrop.ItemData hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
        hammer.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
        player.GetInventory().AddItem(hammer);
        player.EquipItem(hammer);
        return player;
    }

    /// <summary>Makes a network object of a registered prefab at a point, as the game does when one is placed.</summary>
    public static GameObject Spawn(string prefab, Vector3 position) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    /// <summary>Runs frames of the engine.</summary>
    public static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Step();
        }
        ZInput.ClearPressed();
    }

    /// <summary>Leaves the world: every object goes, as at logout.</summary>
    public static void Stop()
    {
        if (_root != null)
        {
            ZNet.instance?.Shutdown();
            Object.DestroyImmediate(_root);
        }
        _root = null;
        Engine.Reset();
        Player.m_localPlayer = null;
        Player.s_players.Clear();
        Terminal.m_cheat = false;
    }
}
