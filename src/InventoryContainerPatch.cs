/*
 * A Harmony postfix on InventoryGui.UpdateContainer reads the GUI's current-container field by
 * reflection and stores on the plugin singleton whether a container is open.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace PhonkRowingMod
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    public static class InventoryContainerPatch
    {
        public static void Postfix(InventoryGui __instance)
        {
            // While the inventory is hidden, the flag is not updated and keeps its last value.
            if (PhonkRowingPlugin.Instance != null && InventoryGui.IsVisible())
            {
                // Получаем рефлексией private-поле m_currentContainer
                var fi = typeof(InventoryGui).GetField("m_currentContainer",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                if (fi != null)
                {
                    PhonkRowingPlugin.Instance.IsContainerOpen = (fi.GetValue(__instance) != null);
                }
            }
        }
    }
}
