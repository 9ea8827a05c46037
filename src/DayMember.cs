/*
 * A mutable data holder that links one player controller to its record and running tallies.
 */
namespace BrariDex
{
    internal sealed class DayMember
    {
        internal GameNetcodeStuff.PlayerControllerB Player;
        internal PlayerRecord Record;
        internal int ScrapXp;
        internal int Dollars;
        internal bool Died;
    }
}
