// Stand-in for the game's own start of a world: the game's prefabs are blank placeholders (only the
// components the plugins read), made once per process as the game loads its assets once; each world
// start builds ZNet with a world, ZNetScene and ObjectDB over those prefabs, the zone system, HUD,
// console, map and inventory screen, and spawns the local player with a hammer.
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

    public static GameObject Root => _root;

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

        GameObject player = Prefab("Player", typeof(ZNetView), typeof(Player), typeof(PlayerController), typeof(CapsuleCollider));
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
        prefabs.AddRange(items);
        // The ship and the cart are hammer pieces; a ship's hover text comes from its controls, a child.
        GameObject karve = prefabs.Single(p => p.name == "Karve");
        new GameObject("controls", typeof(ShipControlls)).transform.SetParent(karve.transform, false);
        pieceTable.m_pieces.Add(karve);
        pieceTable.m_pieces.Add(prefabs.Single(p => p.name == "Cart"));
        _items = items;
        _scenePrefabs = prefabs;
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
        objectDb.AddComponent<ObjectDB>().m_items = new List<GameObject>(_items);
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

        foreach (Type type in new[] { typeof(ZoneSystem), typeof(Game), typeof(MessageHud), typeof(Minimap), typeof(Hud), typeof(Console), typeof(Chat) })
        {
            GameObject go = new GameObject(type.Name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent(type);
        }
        Minimap.instance.m_largeRoot = new GameObject("large", typeof(RectTransform));
        Minimap.instance.m_largeRoot.transform.SetParent(Minimap.instance.transform, false);
        BuildInventoryGui();
        SpawnLocalPlayer(Vector3.zero);
    }

    private const string Jotunn_HammerTable = "_HammerPieceTable";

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
