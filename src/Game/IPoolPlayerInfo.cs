/*
 * Per-player name, human flag and score, looked up by player index.
 */
namespace ElteRel.Game
{
    public interface IPoolPlayerInfo
    {
        string PlayerName(int player);
        bool IsHuman(int player);
        int Score(int player);
    }
}
