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
        /// <summary>
        /// The perk's tier, an index into Rarity's tables; Perks sets it from its tier list.
        /// </summary>
        internal int Rarity;
    }
}
