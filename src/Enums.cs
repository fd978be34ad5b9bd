/*
 * Declares two enums: Tone, with five members, and Field, with eleven.
 */
namespace Ralnolia
{
    enum Tone { Neutral, Ok, Warn, Error, Gold }

    /// <summary>
    /// Values run 0 to 10 in declaration order, so inserting a member renumbers those after it.
    /// </summary>
    enum Field
    {
        Name,
        Number,
        Size,
        Remarks,
        FrontName,
        SleeveName,
        FrontNumber,
        ShortsNumber,
        ShortsName,
        ShortsSize,
        DepNo
    }
}
