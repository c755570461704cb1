/*
 * Contract for an achievement backend, with Initialize and Shutdown methods, unlocking by string
 * id and integer stats read or changed by id.
 */
namespace Derelicts
{
    public interface IAchievementManager
    {
        void Initialize();
        void UnlockAchievement(string id);
        void IncrementStat(string id, int value);
        void SetStat(string id, int value);
        int GetStat(string id);
        void ResetStats();
        void Shutdown();
    }
}
