using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The controller's public actions, the only way the HUD changes the run.
    /// </summary>
    public interface ITacticsActions
    {
        void CloseMode(); void NewGame(); void ContinueGame();
        void OpenFreeMode(); void CloseFreeMode(); void StartFreeMode(FreeModeOptions options);
        void Buy(int index); void Refresh(); void ToggleLock(); void BuyExperience();
        void OpenSales(); void CloseSales(); void Sell(string key); void Unequip(string instanceKey);
        void Choose(string id); void RerollChoice(int index); void ClaimVault();
        void DropGear(string token, string targetGearToken, Vector2 pos); void ContinueFromResult();
    }
}
