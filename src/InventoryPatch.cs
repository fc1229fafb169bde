/*
 * Harmony postfixes mirror whether the inventory GUI and the menu are open into two flags on the
 * plugin's shared Instance, setting each true after its Show and false after its Hide.
 */
using HarmonyLib;

namespace PhonkRowingMod
{
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    public static class InventoryShowPatch
    {
        public static void Postfix()
        {
            // When Instance is null the open state is simply dropped, so the flag can miss a Show
            // made before then.
            if (PhonkRowingPlugin.Instance != null)
                PhonkRowingPlugin.Instance.IsInventoryOpen = true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    public static class InventoryHidePatch
    {
        public static void Postfix()
        {
            if (PhonkRowingPlugin.Instance != null)
                PhonkRowingPlugin.Instance.IsInventoryOpen = false;
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    public static class MenuShowPatch
    {
        public static void Postfix()
        {
            if (PhonkRowingPlugin.Instance != null)
                PhonkRowingPlugin.Instance.IsMenuOpen = true;
        }
    }

    /// <summary>
    /// Postfixes run only after Hide completes normally, so the flag clears after the menu's own
    /// hide logic.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Hide")]
    public static class MenuHidePatch
    {
        public static void Postfix()
        {
            if (PhonkRowingPlugin.Instance != null)
                PhonkRowingPlugin.Instance.IsMenuOpen = false;
        }
    }
}
