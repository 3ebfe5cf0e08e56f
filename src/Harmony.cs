/*
 * Harmony patches that register the fishman item after GameInfo.Awake, scale fishman damage and
 * report kills around Creature.ServerChangeHp, override item names, save invasion state after the
 * server save, and block pause input while invasion options are open.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FishmenInvasionMod
{
    [HarmonyPatch(typeof(GameInfo), "Awake")]
    static class RegisterFishman
    {
        /// <summary>
        /// Registration errors are logged instead of thrown, so Awake still finishes.
        /// </summary>
        static void Postfix() { try { FishmanItem.Register(); } catch (System.Exception e) { Plugin.Log("Fishman registration deferred: " + e.Message); } }
    }

    [HarmonyPatch(typeof(Creature), nameof(Creature.ServerChangeHp))]
    static class CountFishDefeated
    {
        static void Prefix(Creature __instance, ref int damage, out int __state)
        {
            // Stores HP from before the damage, so the postfix reports a kill only when HP drops
            // from above zero.
            __state = __instance == null ? 0 : __instance._hp.Value;
            if (damage <= 0 || !FishmanItem.Is(__instance)) return;
            FishmanBrain brain = __instance.GetComponent<FishmanBrain>();
            if (brain == null) return;
            float reduction = Rules.DamageReduction(brain.wave, brain.kind);
            // Example: 10 damage at 0.3 reduction gives 7; the floor of 1 means every hit still
            // lands, even at a reduction of 1 or more.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1f - reduction)));
        }
        static void Postfix(Creature __instance, int __state)
        {
            if (__instance != null && __state > 0 && __instance._hp.Value <= 0 && Plugin.Instance != null) Plugin.Instance.ServerCreatureKilled(__instance);
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.GetName))]
    static class FishmanName
    {
        static bool Prefix(Item __instance, ref string __result)
        {
            if (!FishmanItem.Is(__instance)) return true;
            __result = FishmanItem.Name(__instance);
            // Returning false skips the original GetName.
            return false;
        }
    }

    [HarmonyPatch(typeof(SaveManager), "SaveServer")]
    static class SaveInvasion
    {
        static void Postfix() { if (Plugin.Instance != null) Plugin.Instance.SaveNow(); }
    }

    [HarmonyPatch(typeof(PauseManager), "PauseInput")]
    static class CloseInvasionOptions
    {
        static bool Prefix(InputAction.CallbackContext context)
        {
            if (Plugin.Instance == null || !Plugin.Instance.OptionsOpen) return true;
            if (context.performed) Plugin.Instance.CloseOptions();
            // Pause input is swallowed in every phase while the options are open, and only the
            // performed phase closes them.
            return false;
        }
    }
}
