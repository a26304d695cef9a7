/*
 * Uses Harmony to patch a loot plugin so that tablet items can be enchanted but never gain,
 * preview, inherit or receive sockets. Initialize acts only when both required plugins are loaded.
 * It first looks in the plugin's IL for built-in socketable checks, and if they are there it
 * applies only the craft-result dialog fix. Otherwise it hashes the plugin file and patches only
 * an exact match, first caching the reflected members that the injected helpers read while the
 * game runs. Any failure during setup removes every patch made under this class's Harmony id.
 */
namespace DraviFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Temporary, load-gated compatibility for Epic Loot 0.14.13 and Valheim Endgame.
// No ordinary tablets or sockets are changed unless the exact Epic Loot binary
// and Endgame are both present.
internal static class EndgameCompatibility
{
  internal const string EndgameGuid = "melravex.ValheimEndgame";
  /// <summary>
  /// Harmony id for every patch here; Shutdown's UnpatchSelf removes only patches made under this
  /// id.
  /// </summary>
  private const string Owner = "melravex.DraviFen.EndgameCompatibility";
  /// <summary>
  /// Lowercase hex SHA-256 that the computed file hash must equal exactly before the legacy patches
  /// are applied.
  /// </summary>
  private const string LegacyHash = "802790e0cbd8a6f951627619a488b84e6a406e8770e2687b2fff8b63d2adf9ea";
  private static readonly Harmony Patches = new(Owner);
  /// <summary>
  /// These four are set in Initialize before any Patch call, because the injected helpers read them
  /// once patched code runs.
  /// </summary>
  private static FieldInfo socketCount;
  private static FieldInfo craftedItem;
  private static MethodInfo socketWeights;
  private static Type rarityType;

  /// <summary>
  /// Accepts "ve_tablet" or the prefix plus exactly two digits in 01..15. For example
  /// "ve_tablet_tier07" has length 16, parses to 7 and passes, while "ve_tablet_tier1" fails the
  /// length check and "ve_tablet_tier16" fails the range. NumberStyles.None rejects signs and
  /// spaces, and null returns false.
  /// </summary>
  internal static bool IsTabletName(string name)
  {
    if (name == "ve_tablet")
      return true;

    return name != null &&
      name.Length == "ve_tablet_tier".Length + 2 &&
      name.StartsWith("ve_tablet_tier", System.StringComparison.Ordinal) &&
      int.TryParse(name.Substring("ve_tablet_tier".Length),
        System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out int tier) &&
      tier >= 1 && tier <= 15;
  }

  /// <summary>
  /// Goes by the drop prefab's name, so a null item or a null prefab counts as not a tablet.
  /// </summary>
  private static bool IsTablet(ItemDrop.ItemData item) =>
    IsTabletName(item?.m_dropPrefab?.name);

  internal static void Initialize()
  {
    // Both plugins must be loaded, otherwise this returns without logging or patching.
    if (!Chainloader.PluginInfos.ContainsKey(EndgameGuid) ||
      !Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out PluginInfo epicLootInfo))
      return;
    Assembly epicLoot = epicLootInfo.Instance.GetType().Assembly;

    try
    {
      // With built-in support only the dialog fix is needed, so the hash check and the legacy
      // patches are skipped.
      if (HasNativeSupport(epicLoot))
      {
        ApplyCraftResultFix(epicLoot);
        DraviFenPlugin.Log.LogInfo("Endgame compatibility: native Epic Loot enchanting/socket support detected; temporary item patches skipped.");
        return;
      }

      using SHA256 sha = SHA256.Create();
      using FileStream stream = File.OpenRead(epicLoot.Location);
      // Each hash byte becomes two lowercase hex digits, matching the format of LegacyHash.
      string hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
      if (hash != LegacyHash)
      {
        DraviFenPlugin.Log.LogWarning("Endgame compatibility: unsupported Epic Loot binary. No temporary patches applied; tablet enchanting/socket rules are NOT provided.");
        return;
      }

      // Each lookup throws when missing, and the catch below then rolls back whatever was already
      // patched.
      Type itemType = typeof(ItemDrop.ItemData);
      rarityType = RequiredType(epicLoot, "EpicLoot.ItemRarity");
      socketCount = AccessTools.Field(RequiredType(epicLoot, "EpicLoot.MagicItem"), "SocketCount") ??
        throw new MissingFieldException("MagicItem.SocketCount");
      craftedItem = AccessTools.Field(RequiredType(epicLoot, "EpicLoot.Crafting.TransferMagicalEffects"), "CraftedItem") ??
        throw new MissingFieldException("TransferMagicalEffects.CraftedItem");
      socketWeights = RequiredMethod(epicLoot, "EpicLoot.LootRoller", "GetSocketCountsPerRarity", rarityType);

      // The patches are applied one by one, so a throw partway through leaves earlier ones in
      // place until Shutdown in the catch removes them.
      Patch(RequiredMethod(epicLoot, "EpicLoot.EpicLoot", "IsAllowedMagicItemType", itemType), postfix: nameof(AllowTablet));
      Patch(RequiredMethod(epicLoot, "EpicLoot.GatedItemType.ItemTypeClassifier", "ClassifyFromFields", itemType), postfix: nameof(ClassifyTablet));
      Patch(RequiredMethod(epicLoot, "EpicLoot.LootRoller", "RollMagicItem", rarityType, itemType, typeof(float), typeof(float)), transpiler: nameof(PreventRolledSockets));
      Patch(RequiredMethod(epicLoot, "EpicLoot.CraftingV2.EnchantingUIController", "GetEnchantInfo", itemType, rarityType), transpiler: nameof(HideSocketPreview));
      Patch(RequiredMethod(epicLoot, "EpicLoot.Crafting.TransferMagicalEffects", "TransferMagicToCraftedItem", typeof(Player)), transpiler: nameof(PreventTransferredSockets));
      Patch(RequiredMethod(epicLoot, "EpicLoot.ShardStones.ShardSlotChisel", "CanApply", itemType, itemType, typeof(int).MakeByRefType(), typeof(string).MakeByRefType()), prefix: nameof(PreventChisel));
      Patch(RequiredMethod(epicLoot, "EpicLoot.ShardStones.ShardSocketManager", "CanSocket", itemType, itemType, typeof(string).MakeByRefType()), prefix: nameof(PreventPlacement));
      Patch(RequiredMethod(epicLoot, "EpicLoot.ShardStones.ShardSocketManager", "CanCoexist", itemType, itemType, typeof(System.Collections.Generic.IEnumerable<ItemDrop.ItemData>), typeof(string).MakeByRefType()), prefix: nameof(PreventPlacement));
      ApplyCraftResultFix(epicLoot);

      DraviFenPlugin.Log.LogInfo("Endgame compatibility: applied tablet enchanting, socket restrictions, and craft result fix to verified Epic Loot 0.14.13.");
    }
    catch (Exception e)
    {
      // Unpatching first means setup never leaves a partial set of patches active.
      Shutdown();
      DraviFenPlugin.Log.LogError("Endgame compatibility could not initialize; all temporary patches removed: " + e.GetBaseException().Message);
    }
  }

  internal static void Shutdown() => Patches.UnpatchSelf();

  private static Type RequiredType(Assembly assembly, string name) =>
    assembly.GetType(name, true);

  /// <summary>
  /// Turns a missing method into an exception, so Initialize's catch handles it instead of a null
  /// target reaching Harmony.
  /// </summary>
  private static MethodInfo RequiredMethod(Assembly assembly, string type, string name,
    params Type[] parameters) =>
    AccessTools.Method(RequiredType(assembly, type), name, parameters) ??
    throw new MissingMethodException(type, name);

  private static void Patch(MethodInfo target, string prefix = null,
    string postfix = null, string transpiler = null) =>
    Patches.Patch(target, Hook(prefix), Hook(postfix),
      Hook(transpiler), null, null);

  /// <summary>
  /// A null name yields a null HarmonyMethod, which leaves that patch slot unused.
  /// </summary>
  private static HarmonyMethod Hook(string name) =>
    name == null ? null : new HarmonyMethod(typeof(EndgameCompatibility), name);

  /// <summary>
  /// Reports support only if all of these hold: the two types expose bool Enchantable and
  /// Socketable members, IsSocketable exists, each of the five listed methods calls IsSocketable in
  /// its original IL, and IsAllowedMagicItemType calls the Enchantable getter. The earlier checks
  /// return false when a part is missing, but RequiredMethod below throws instead.
  /// </summary>
  private static bool HasNativeSupport(Assembly assembly)
  {
    Type itemInfo = assembly.GetType("EpicLoot.GatedItemType.ItemTypeInfo");
    Type details = assembly.GetType("EpicLoot.GatedItemType.GatedItemDetails");
    Type gated = assembly.GetType("EpicLoot.GatedItemType.GatedItemTypeHelper");
    MethodInfo nativeSocketable = gated == null ? null :
      AccessTools.Method(gated, "IsSocketable", new[] { typeof(ItemDrop.ItemData) });
    if (itemInfo?.GetField("Enchantable")?.FieldType != typeof(bool) ||
      itemInfo.GetField("Socketable")?.FieldType != typeof(bool) ||
      details?.GetProperty("Enchantable")?.PropertyType != typeof(bool) ||
      details.GetProperty("Socketable")?.PropertyType != typeof(bool) ||
      nativeSocketable == null)
      return false;

    foreach ((string className, string methodName) in new[]
    {
      ("EpicLoot.LootRoller", "RollMagicItem"),
      ("EpicLoot.CraftingV2.EnchantingUIController", "GetEnchantInfo"),
      ("EpicLoot.Crafting.TransferMagicalEffects", "TransferMagicToCraftedItem"),
      ("EpicLoot.ShardStones.ShardSlotChisel", "CanApply"),
      ("EpicLoot.ShardStones.ShardSocketManager", "ResolvePlacementEffect")
    })
    {
      Type type = assembly.GetType(className);
      // For overloads it is enough that any one of them contains the call.
      if (type == null || !AccessTools.GetDeclaredMethods(type)
        .Where(m => m.Name == methodName)
        .Any(m => PatchProcessor.GetOriginalInstructions(m)
          .Any(i => i.Calls(nativeSocketable))))
      {
        return false;
      }
    }

    MethodInfo allowed = RequiredMethod(assembly, "EpicLoot.EpicLoot", "IsAllowedMagicItemType", typeof(ItemDrop.ItemData));
    MethodInfo enchantable = details.GetProperty("Enchantable")?.GetGetMethod();
    return enchantable != null && PatchProcessor.GetOriginalInstructions(allowed)
      .Any(i => i.Calls(enchantable));
  }

  /// <summary>
  /// Runs as a postfix and can only turn the result to true, and only for tablets that are not ammo
  /// types, so the original's other decisions stand.
  /// </summary>
  private static void AllowTablet(ItemDrop.ItemData __0, ref bool __result)
  {
    if (IsTablet(__0) && __0.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
      __0.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
      __result = true;
  }

  private static void ClassifyTablet(ItemDrop.ItemData __0, ref string __result)
  {
    if (IsTablet(__0))
      __result = "Tablet";
  }

  /// <summary>
  /// Called from the rolled IL with the value that was about to be stored, and returns 0 in place
  /// of any count for tablets.
  /// </summary>
  private static int FilterSocketCount(int count, ItemDrop.ItemData item) =>
    IsTablet(item) ? 0 : count;

  /// <summary>
  /// Takes the place of a field load: the MagicItem reference already on the stack becomes the
  /// argument, and the crafted item is read from a static field.
  /// </summary>
  private static int TransferSocketCount(object magicItem) =>
    IsTablet(craftedItem.GetValue(null) as ItemDrop.ItemData) ? 0 : (int)socketCount.GetValue(magicItem);

  /// <summary>
  /// The rarity enum arrives as its underlying int and is converted back with Enum.ToObject before
  /// the original method is invoked; tablets get an empty list, so no socket odds are shown.
  /// </summary>
  private static System.Collections.Generic.List<KeyValuePair<int, float>> PreviewSocketWeights(
    int rarity, ItemDrop.ItemData item) =>
    IsTablet(item) ? new System.Collections.Generic.List<KeyValuePair<int, float>>() :
      (System.Collections.Generic.List<KeyValuePair<int, float>>)
        socketWeights.Invoke(null, new object[] { Enum.ToObject(rarityType, rarity) });

  /// <summary>
  /// Before the SocketCount store the stack holds the target object and the count. Loading argument
  /// 1 (the item) and calling FilterSocketCount swaps the count for the filtered value. Labels move
  /// onto the first inserted instruction, so a jump to the store still runs the filter.
  /// </summary>
  private static System.Collections.Generic.IEnumerable<CodeInstruction> PreventRolledSockets(
    System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
  {
    int matches = 0;
    foreach (CodeInstruction instruction in instructions)
    {
      if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, socketCount))
      {
        matches++;
        yield return new CodeInstruction(OpCodes.Ldarg_1)
        {
          labels = new System.Collections.Generic.List<Label>(instruction.labels),
          blocks = new System.Collections.Generic.List<ExceptionBlock>(instruction.blocks)
        };
        // Cleared so the labels are not defined twice once the original store follows.
        instruction.labels.Clear();
        instruction.blocks.Clear();
        yield return new CodeInstruction(OpCodes.Call,
          AccessTools.Method(typeof(EndgameCompatibility), nameof(FilterSocketCount)));
      }
      yield return instruction;
    }
    // Any count other than exactly one means the IL layout differs, and the throw makes Harmony's
    // patch fail into Initialize's catch.
    if (matches != 1)
      throw new System.InvalidOperationException("Unexpected Epic Loot socket roll layout.");
  }

  private static System.Collections.Generic.IEnumerable<CodeInstruction> HideSocketPreview(
    System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
  {
    int matches = 0;
    foreach (CodeInstruction instruction in instructions)
    {
      // The inserted load of argument 0 adds the item after the rarity, and the call is then
      // retargeted so PreviewSocketWeights receives both.
      if (instruction.Calls(socketWeights))
      {
        matches++;
        yield return new CodeInstruction(OpCodes.Ldarg_0)
        {
          labels = new System.Collections.Generic.List<Label>(instruction.labels),
          blocks = new System.Collections.Generic.List<ExceptionBlock>(instruction.blocks)
        };
        instruction.labels.Clear();
        instruction.blocks.Clear();
        instruction.opcode = OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(EndgameCompatibility),
          nameof(PreviewSocketWeights));
      }
      yield return instruction;
    }
    if (matches != 1)
      throw new System.InvalidOperationException("Unexpected Epic Loot socket preview layout.");
  }

  private static System.Collections.Generic.IEnumerable<CodeInstruction> PreventTransferredSockets(
    System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
  {
    int matches = 0;
    foreach (CodeInstruction instruction in instructions)
    {
      // Each of the three SocketCount loads is turned into a TransferSocketCount call, which
      // consumes the same object reference.
      if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, socketCount))
      {
        matches++;
        instruction.opcode = OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(EndgameCompatibility), nameof(TransferSocketCount));
      }
      yield return instruction;
    }
    if (matches != 3)
      throw new System.InvalidOperationException("Unexpected Epic Loot socket transfer layout.");
  }

  /// <summary>
  /// The prefix skips the original for tablets and sets the int out value, the message and the
  /// result itself; other items run the original unchanged.
  /// </summary>
  private static bool PreventChisel(ItemDrop.ItemData __1, ref int __2, ref string __3, ref bool __result)
  {
    if (!IsTablet(__1))
      return true;
    __2 = 0;
    __3 = "$mod_epicloot_socket_unavailable";
    __result = false;
    return false;
  }

  /// <summary>
  /// __0 is the first argument, and reason binds by parameter name, so both CanSocket and
  /// CanCoexist are expected to name their string out parameter reason.
  /// </summary>
  private static bool PreventPlacement(ItemDrop.ItemData __0, ref string reason, ref bool __result)
  {
    if (!IsTablet(__0))
      return true;
    reason = "$mod_epicloot_socket_unavailable";
    __result = false;
    return false;
  }

  /// <summary>
  /// Runs after Show and re-enables the three dialog parts; a field that is missing or not a
  /// Behaviour is skipped.
  /// </summary>
  private static void ShowCraftResult(object __instance)
  {
    foreach (string name in new[] { "NameText", "Description", "Icon" })
    {
      if (AccessTools.Field(__instance.GetType(), name)?.GetValue(__instance)
        is Behaviour component)
        component.enabled = true;
    }
  }

  private static void ApplyCraftResultFix(Assembly assembly)
  {
    Type dialogType = RequiredType(assembly, "EpicLoot.Crafting.CraftSuccessDialog");
    MethodInfo show = RequiredMethod(assembly, dialogType.FullName, "Show", typeof(ItemDrop.ItemData));
    MethodInfo enabled = typeof(Behaviour).GetProperty(nameof(Behaviour.enabled)).GetSetMethod();
    // Three or more calls to the enabled setter in Show are taken to mean the dialog already shows
    // itself, so no postfix is added.
    if (PatchProcessor.GetOriginalInstructions(show).Count(i => i.Calls(enabled)) >= 3)
      return;

    // Checking the fields before patching makes a mismatch throw now rather than have the postfix
    // silently do nothing.
    foreach (string name in new[] { "NameText", "Description", "Icon" })
    {
      FieldInfo field = AccessTools.Field(dialogType, name) ??
        throw new MissingFieldException(dialogType.FullName, name);
      if (!typeof(Behaviour).IsAssignableFrom(field.FieldType))
        throw new InvalidOperationException("Unexpected Epic Loot craft result component: " + name);
    }
    Patch(show, postfix: nameof(ShowCraftResult));
    DraviFenPlugin.Log.LogInfo("Endgame compatibility: applied temporary craft result visibility fix.");
  }
}
