namespace BrariDex
{
    /// <summary>
    /// Plain data for one perk; nothing here acts on Cursed.
    /// </summary>
    internal sealed class Perk
    {
        internal string Id;
        internal string Name;
        internal string Description;
        internal bool Cursed;
    }
}
