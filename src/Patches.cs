using HarmonyLib;
using UnityEngine;
using ValheimCapsules.Game;

namespace ValheimCapsules
{
    /// <summary>
    /// Hands the local player's primary attack with a Capsule Seed to the controller; its answer
    /// decides whether the swing goes ahead.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class WandAttackPatch
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            ItemDrop.ItemData item = __instance.GetRightItem();
            if (secondaryAttack || __instance != Player.m_localPlayer || !CapsuleSeedItem.IsSeed(item)
                || CapsuleController.Instance == null)
            {
                return true;
            }
            if (CapsuleController.Instance.OnWandAttack(Player.m_localPlayer, item))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    /// <summary>A full seed's icon is a render of the building inside.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
    internal static class SeedIconPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            if (CapsuleSeedItem.IsSeed(__instance) && CapsuleIcons.Get(__instance) is Sprite icon)
            {
                __result = icon;
            }
        }
    }

    /// <summary>A full seed's tooltip starts with its name and piece count.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int))]
    internal static class SeedTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (CapsuleSeedItem.IsSeed(item) && CapsuleSeedItem.IsFull(item))
            {
                __result = $"{CapsuleSeedItem.GetName(item) ?? "Building"} ({CapsuleSeedItem.PieceCount(item)} pieces)\n{__result}";
            }
        }
    }
}
