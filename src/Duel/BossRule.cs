/*
 * Lists the rule variants a duel can use; None comes first, so it is the default value.
 */
namespace Jam.Duel
{
    public enum BossRule
    {
        None,
        SuitSilenced,
        NoDiscards,
        OneHandLess,
        FacesSilenced,
        EvenSilenced,
        OddSilenced,
        SmallHand,
        NarrowPlay,
        FewerPlays,
        NoRepeat,
        ItemsAsleep,
        MultHalved,
        CostlyDiscards
    }
}
