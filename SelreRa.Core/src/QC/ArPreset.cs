namespace SelreRa.Core.QC;

/// <summary>
/// Target aspect ratio of the active picture; <see cref="None"/> switches the blanking
/// check off.
/// </summary>
public enum ArPreset
{
    None,
    TwoThirtyNine_1,
    Sixteen_9,
    OneEightyFive_1,
    OneSeventyEight_1,
    OneThirtyThree_1,
    Five_4,
    One_1,
    Four_5,
    Nine_16,
    Two_1,
    TwoForty_1,
    TwoThirtyFive_1,
    TwoTwenty_1,
    OneNinety_1,
    OneSixtySix_1,
    OneThreeSevenFive_1,
}
