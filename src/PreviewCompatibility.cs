/*
 * Installs a Harmony prefix on another HUD plugin's chest preview check, and only when that plugin
 * is loaded. Apply resolves the preview method, the notice paper type and the player's hover
 * lookup by reflection, and it patches only after every lookup succeeds. The prefix then vetoes
 * the preview for a board whose face or notice is under the cursor. A shared failed flag turns the
 * prefix into a pass-through after its first error.
 */
#nullable disable
#pragma warning disable 0626, 0649, 1591, 8618
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Reflection;

namespace WantedExtensions
{
    // Keeps SeneaL's HUD from previewing a board's chest while the Wanted board face or a notice is hovered.
    internal static class PreviewCompatibility
    {
        /// <summary>
        /// The GUID the other plugin registers with the plugin loader; Apply does nothing when no
        /// plugin with it is loaded.
        /// </summary>
        internal const string SeneaLGuid = "seneaL.valheim.ui";
        static MethodInfo hoverObject;
        static System.Type paperType;
        static bool failed;

        internal static void Apply(Harmony harmony, System.Action<string> info)
        {
            if (!Chainloader.PluginInfos.TryGetValue(SeneaLGuid, out PluginInfo plugin)) return;

            try
            {
                // Passing true makes GetType throw when the type is missing, so that case also
                // reaches the warning below.
                var hover = plugin.Instance.GetType().Assembly.GetType("SeneaLUI.Hud.HoverView", true);
                var preview = hover.GetMethod("Previewable",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new System.Type[] { typeof(Container) }, null);
                // The method must be a non-generic bool Previewable(Container); anything else is
                // reported as missing and no patch is applied.
                if (preview == null || preview.ReturnType != typeof(bool) ||
                    preview.ContainsGenericParameters)
                    throw new System.MissingMethodException(hover.FullName, "Boolean Previewable(Container)");
                paperType = Compatibility.FaceType.Assembly.GetType("Wanted.NoticePaper", true);
                hoverObject = AccessTools.Method(typeof(Humanoid), "GetHoverObject",
                    System.Type.EmptyTypes);
                if (hoverObject == null || hoverObject.IsStatic ||
                    hoverObject.ReturnType != typeof(UnityEngine.GameObject))
                    throw new System.MissingMethodException("Humanoid.GetHoverObject()");
                // Cleared before patching, so calling Apply again after an error re-enables the
                // prefix.
                failed = false;
                harmony.Patch(preview, prefix: new HarmonyMethod(
                    typeof(PreviewCompatibility).GetMethod("BeforePreview", BindingFlags.Static | BindingFlags.NonPublic)));
                info("SeneaL chest preview compatibility enabled: previews use the Wanted chest, not the wood or notices.");
            }
            catch (System.Exception error)
            {
                Plugin.Warn("SeneaL chest preview compatibility unavailable; keeping its original preview behaviour. " + error);
            }
        }

        // Reports the board as not previewable only while its Wanted face or a notice is hovered.
        static bool BeforePreview(Container __0, ref bool __result)
        {
            // Returning true lets the original Previewable run; only board containers are examined
            // further.
            if (failed || __0 == null || !Compatibility.IsBoard(__0.gameObject)) return true;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null) return true;
                var referenced = hoverObject.Invoke(player, null) as UnityEngine.GameObject;
                // The hovered object must sit under this same container, so hovering a different
                // chest leaves its preview alone.
                if (referenced == null || referenced.GetComponentInParent<Container>() != __0) return true;
                var hoverable = referenced.GetComponentInParent<Hoverable>();
                if (hoverable == null ||
                    (!Compatibility.FaceType.IsInstanceOfType(hoverable) && !paperType.IsInstanceOfType(hoverable)))
                    return true;
                // Forces the preview result to false and returns false so Harmony skips the
                // original method.
                __result = false;
                return false;
            }
            catch (System.Exception error)
            {
                // After any error, stop interfering and keep SeneaL's original preview.
                failed = true;
                Plugin.Warn("SeneaL chest preview compatibility stopped after an error; keeping its original preview behaviour. " + error);
                return true;
            }
        }
    }
}
