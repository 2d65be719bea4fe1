/*
 * Declares the shop's item identifiers, offer kinds and seal types; with no explicit values, each
 * enum starts at zero.
 */
namespace Jam.Shop
{
    public enum ItemId
    {
        PocketWatch,
        Lighter,
        Cigarettes,
        Jug,
        MantelClock,
        GasMask,
        Wine,
        Candleholder,
        OilLamp,
        Magnifier,
        Chess,
        Goblets,
        AlarmClock,
        Spectacles,
        Duck,
        Elephant,
        Binoculars,
        Nerdosaur
    }

    public enum OfferKind { Item, Seal, Note }

    public enum SealType { Red, Gold, Black }
}
