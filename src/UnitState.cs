using System.Collections.Generic;
using Landfall.TABC;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The plug-in's record on a unit body: which card and tier it stands for, its gear, the
    /// native values captured before any bonus, and the icons floating above it.
    /// </summary>
    public sealed class UnitState : MonoBehaviour
    {
        public Unit Unit;
        public NativeUnit Definition;
        public bool Player, Summoned, Captured, ReinforcementsCalled, DeathTriggered, CrownScaled;
        public int Stars;
        /// <summary>Token of the card this body uses; null for enemies and summons.</summary>
        public string InstanceKey;
        public readonly List<GearInstance> Equipped = new List<GearInstance>();
        internal readonly List<BattleEffects.NativeStat> NativeStats = new List<BattleEffects.NativeStat>();
        public Dictionary<string, int> Traits = new Dictionary<string, int>();
        // Base values are the native ones at capture; the multipliers stay 1 unless an effect scales them.
        public float BaseHealth, BaseHaste, BaseSpeed = 1f, BaseDamage = 1f, Lifesteal, Regeneration;
        public GameObject EquipmentLabels, CrownLabels;
        public Image CrownImage;
        public float NextCrownProbe;
        public TABCUnitUI NativeHealthBar;
        public readonly Vector3[] CrownCorners = new Vector3[4];

        // Icons live outside the unit's hierarchy (world-space canvases), so they follow it here
        // after the body has moved this frame.
        private void LateUpdate()
        {
            if (EquipmentLabels != null) BattleEffects.UpdateEquipment(this);
            if (CrownLabels != null) BattleEffects.UpdateCrown(this);
        }

        // Without the body the icons would float where it died.
        private void OnDestroy() { BattleEffects.ClearIcons(this); }
    }
}
