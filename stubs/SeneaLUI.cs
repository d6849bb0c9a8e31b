// Stand-in for SeneaL's HUD mod (seneaL.valheim.ui): its plug-in class and its chest preview check.
using System.Runtime.CompilerServices;
using BepInEx;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "1.4.0")]
    public sealed class HudPlugin : BaseUnityPlugin { }
}

namespace SeneaLUI.Hud
{
    public static class HoverView
    {
        /// <summary>Whether the HUD shows a preview of the chest's contents.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Previewable(Container container) => container != null && container.GetInventory() != null;
    }
}
