namespace FennoVio
{
    /// <summary>
    /// The values of <see cref="Game.Phase"/>: -1 unknown, 0 placement, 1 battle. Idle is the
    /// placement phase, the one the world is put back in once a battle is over.
    /// </summary>
    internal static class BattlePhase
    {
        internal const int Idle = 0;
    }
}
