namespace MidaVia.Core
{
    // What an object is for this mod: what may the server do with it, and what should the log say is
    // there. Anything else falls in Other.
    internal enum Kind
    {
        /// <summary>
        /// Objects whose prefab the server doesn't know; they are never created and only warned
        /// about.
        /// </summary>
        UnknownPrefab,
        Player,
        Creature,
        Ship,
        Container,
        Station,
        Item,
        Plant,
        Piece,
        Other
    }
}
