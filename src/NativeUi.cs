using Landfall.TABS;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The game's own interface sounds, so the mode's cards sound like the native roster.
    /// </summary>
    public static class NativeUiAudio
    {
        public static void UnitCardClick() { Play("UI/Click"); }
        public static void UnitCardHover() { Play("UI/Hover"); }
        public static void UnitPurchased(NativeUnit unit) { if (unit != null) Play("UI/Purchase"); }
        public static void EquipmentPlaced() { Play("UI/Equip"); }

        // No sound player (a scene still loading) means silence, never an error in a UI action.
        private static void Play(string key) { var player = SoundPlayer.Instance; if (player != null) player.PlaySoundEffect(key); }
    }

    public static class NativeMenuState
    {
        /// <summary>
        /// True while any of the game's menus shows: the placement escape menu, the global
        /// overlay's menu or settings, or the escape and settings components themselves. The
        /// overlay merely being active is not a menu.
        /// </summary>
        public static bool ShouldHide(bool nativeUi, bool escapeOpen, bool overlayActive, bool overlayMenu,
            bool overlaySettings, bool escapeActive, bool settingsActive)
        {
            return nativeUi && (escapeOpen || (overlayActive && (overlayMenu || overlaySettings)) || escapeActive || settingsActive);
        }
    }
}
