/*
 * Carries star level, summon flag and native health ratio on an object.
 */
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    public sealed class SpawnMarker : MonoBehaviour
    {
        public int Stars;
        public bool Summon;
        public float NativeHealthRatio = 1f;
    }
}
