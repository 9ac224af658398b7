/*
 * Holds fixed tables of drawing coordinates keyed by strings, with no logic of its own. Poses maps
 * a sprite key to a Pose, and Pages maps a size suffix to a Page. Every Poses key ends in one of
 * three suffixes, "44x34", "55x43" or "66x51", and these are exactly the Pages keys. A caller can
 * therefore cut the suffix off a pose key and look up the matching Page. Both tables are built
 * once by the type initializer on first use of the class and are then read by plain key lookup, so
 * callers need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GalvaRa.Shell.Win;

/// <summary>
/// A static container with no methods, so any scaling, interpolation or drawing with these values
/// happens in the callers. Both tables are static readonly fields, so every caller in the process
/// shares the same two Dictionary instances, and the fields can never be pointed at new
/// dictionaries.
/// </summary>
internal static class DesktopStatusSprites
{
    /// <summary>
    /// One entry of Poses. The three scalars never vary within a suffix: every "44x34" key has
    /// 0.353, 0.41 and 6.76, every "55x43" key has 0.447, 0.49 and 8.53, and every "66x51" key has
    /// 0.529, 0.62 and 10.14, so a new key for an existing suffix should copy them. Far.X is always
    /// smaller than Near.X, as in 27.2 against 26.5 for "uyuyor-0-44x34". Far.Y equals Near.Y
    /// except in the "dinliyor" rows and two "gecis" rows, where it sits 0.1 to 0.5 lower. Pen is
    /// set only for keys beginning "yaziyor-", so readers must check HasValue.
    /// </summary>
    internal readonly record struct Pose(
        float Scale,
        float X0,
        float Y0,
        PointF Near,
        PointF Far,
        PointF? Pen);

    /// <summary>
    /// Two horizontal segments, First and Second; in each, the From and To points share one Y.
    /// Every point equals the Pen of one Poses entry with the same suffix. FirstFrom matches
    /// "yaziyor-satir1-bas3-0", FirstTo matches "yaziyor-satir1-2", SecondFrom matches
    /// "yaziyor-satir2-bas3-0" and SecondTo matches "yaziyor-satir2-2".
    /// </summary>
    internal readonly record struct Page(PointF FirstFrom, PointF FirstTo, PointF SecondFrom, PointF SecondTo);

    /// <summary>
    /// Ordinal comparison makes lookup exact and case-sensitive, so a key that differs only in case
    /// misses. On a miss the indexer throws KeyNotFoundException, while TryGetValue returns false.
    /// The entries use index initializers, which call the indexer setter, so a repeated key
    /// silently replaces the earlier entry instead of throwing as Add would. Each suffix carries
    /// the same 23 keys. Numbered runs move one coordinate step by step: the
    /// "yaziyor-satir1-0/1/2-44x34" pens advance X through 33.0, 34.4 and 35.8 at Y 26.5, and the
    /// "uyuyor-0/1/2-44x34" entries lift Near.Y through 24.0, 23.5 and 23.0.
    /// </summary>
    internal static readonly Dictionary<string, Pose> Poses = new(StringComparer.Ordinal)
    {
        ["uyuyor-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.200000f, 24.000000f), new PointF(26.500000f, 24.000000f), null),
        ["uyuyor-1-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.200000f, 23.500000f), new PointF(26.500000f, 23.500000f), null),
        ["uyuyor-2-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.200000f, 23.000000f), new PointF(26.500000f, 23.000000f), null),
        ["uyari-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.300000f, 15.200000f), new PointF(27.600000f, 15.200000f), null),
        ["hazir-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.300000f, 15.600000f), new PointF(27.600000f, 15.600000f), null),
        ["dinliyor-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.600000f, 14.900000f), new PointF(27.600000f, 14.500000f), null),
        ["dinliyor-ara-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.600000f, 14.900000f), new PointF(27.600000f, 14.500000f), null),
        ["dinliyor-bas-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.600000f, 15.900000f), new PointF(27.600000f, 15.500000f), null),
        ["yaziyor-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(31.000000f, 25.500000f)),
        ["yaziyor-satir1-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(33.000000f, 26.500000f)),
        ["yaziyor-satir1-1-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(34.400000f, 26.500000f)),
        ["yaziyor-satir1-2-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(35.800000f, 26.500000f)),
        ["yaziyor-satir2-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(31.400000f, 28.800000f)),
        ["yaziyor-satir2-1-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(32.300000f, 28.800000f)),
        ["yaziyor-satir2-2-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(33.500000f, 28.800000f)),
        ["yaziyor-satir1-bas3-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(31.200000f, 26.500000f)),
        ["yaziyor-satir2-bas3-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(30.500000f, 28.800000f)),
        ["yaziyor-kalk-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.600000f, 17.000000f), new PointF(26.900000f, 17.000000f), new PointF(33.500000f, 27.500000f)),
        ["gecis-uyuyor-hazir-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.700000f, 19.100000f), new PointF(27.000000f, 19.100000f), null),
        ["gecis-hazir-dinliyor-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.400000f, 15.200000f), new PointF(27.600000f, 15.000000f), null),
        ["gecis-dinliyor-yaziyor-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.100000f, 15.900000f), new PointF(27.200000f, 15.800000f), null),
        ["gecis-yaziyor-hazir-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(27.900000f, 16.300000f), new PointF(27.200000f, 16.300000f), null),
        ["gecis-hazir-uyari-0-44x34"] = new(0.353000f, 0.410000f, 6.760000f, new PointF(28.300000f, 15.400000f), new PointF(27.600000f, 15.400000f), null),
        ["uyuyor-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.400000f, 30.400000f), new PointF(33.500000f, 30.400000f), null),
        ["uyuyor-1-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.400000f, 29.700000f), new PointF(33.500000f, 29.700000f), null),
        ["uyuyor-2-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.400000f, 29.100000f), new PointF(33.500000f, 29.100000f), null),
        ["uyari-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(35.800000f, 19.200000f), new PointF(34.900000f, 19.200000f), null),
        ["hazir-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(35.800000f, 19.700000f), new PointF(34.900000f, 19.700000f), null),
        ["dinliyor-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(36.200000f, 18.800000f), new PointF(34.900000f, 18.400000f), null),
        ["dinliyor-ara-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(36.200000f, 19.800000f), new PointF(34.900000f, 19.400000f), null),
        ["dinliyor-bas-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(36.200000f, 20.800000f), new PointF(34.900000f, 20.400000f), null),
        ["yaziyor-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(39.200000f, 32.300000f)),
        ["yaziyor-satir1-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(41.700000f, 33.500000f)),
        ["yaziyor-satir1-1-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(43.600000f, 33.500000f)),
        ["yaziyor-satir1-2-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(45.300000f, 33.500000f)),
        ["yaziyor-satir2-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(39.700000f, 36.400000f)),
        ["yaziyor-satir2-1-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(40.900000f, 36.400000f)),
        ["yaziyor-satir2-2-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(42.300000f, 36.400000f)),
        ["yaziyor-satir1-bas3-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(39.500000f, 33.500000f)),
        ["yaziyor-satir2-bas3-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(38.600000f, 36.400000f)),
        ["yaziyor-kalk-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(34.900000f, 21.500000f), new PointF(34.000000f, 21.500000f), new PointF(42.400000f, 34.800000f)),
        ["gecis-uyuyor-hazir-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(35.100000f, 24.200000f), new PointF(34.200000f, 24.200000f), null),
        ["gecis-hazir-dinliyor-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(36.000000f, 19.200000f), new PointF(34.900000f, 19.000000f), null),
        ["gecis-dinliyor-yaziyor-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(35.500000f, 20.100000f), new PointF(34.400000f, 19.900000f), null),
        ["gecis-yaziyor-hazir-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(35.300000f, 20.600000f), new PointF(34.400000f, 20.600000f), null),
        ["gecis-hazir-uyari-0-55x43"] = new(0.447000f, 0.490000f, 8.530000f, new PointF(35.800000f, 19.500000f), new PointF(34.900000f, 19.500000f), null),
        ["uyuyor-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(40.800000f, 36.100000f), new PointF(39.800000f, 36.100000f), null),
        ["uyuyor-1-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(40.800000f, 35.300000f), new PointF(39.800000f, 35.300000f), null),
        ["uyuyor-2-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(40.800000f, 34.500000f), new PointF(39.800000f, 34.500000f), null),
        ["uyari-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.400000f, 22.800000f), new PointF(41.300000f, 22.800000f), null),
        ["hazir-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.400000f, 23.400000f), new PointF(41.300000f, 23.400000f), null),
        ["dinliyor-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.900000f, 22.300000f), new PointF(41.300000f, 21.800000f), null),
        ["dinliyor-ara-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.900000f, 23.300000f), new PointF(41.300000f, 22.800000f), null),
        ["dinliyor-bas-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.900000f, 24.300000f), new PointF(41.300000f, 23.800000f), null),
        ["yaziyor-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(46.400000f, 38.300000f)),
        ["yaziyor-satir1-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(49.500000f, 39.800000f)),
        ["yaziyor-satir1-1-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(51.700000f, 39.800000f)),
        ["yaziyor-satir1-2-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(53.700000f, 39.800000f)),
        ["yaziyor-satir2-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(47.100000f, 43.200000f)),
        ["yaziyor-satir2-1-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(48.500000f, 43.200000f)),
        ["yaziyor-satir2-2-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(50.200000f, 43.200000f)),
        ["yaziyor-satir1-bas3-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(46.900000f, 39.800000f)),
        ["yaziyor-satir2-bas3-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(45.800000f, 43.200000f)),
        ["yaziyor-kalk-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.300000f, 25.500000f), new PointF(40.300000f, 25.500000f), new PointF(50.300000f, 41.200000f)),
        ["gecis-uyuyor-hazir-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.600000f, 28.700000f), new PointF(40.600000f, 28.700000f), null),
        ["gecis-hazir-dinliyor-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.700000f, 22.800000f), new PointF(41.300000f, 22.600000f), null),
        ["gecis-dinliyor-yaziyor-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.100000f, 23.900000f), new PointF(40.800000f, 23.600000f), null),
        ["gecis-yaziyor-hazir-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(41.900000f, 24.400000f), new PointF(40.800000f, 24.400000f), null),
        ["gecis-hazir-uyari-0-66x51"] = new(0.529000f, 0.620000f, 10.140000f, new PointF(42.400000f, 23.100000f), new PointF(41.300000f, 23.100000f), null),
    };

    /// <summary>
    /// Keyed by the same three suffixes as Poses, with the same ordinal matching. Its points repeat
    /// Pen values from Poses as literals rather than reading them, so changing one of the four
    /// matching "yaziyor" pens for a suffix without also changing its Page here makes the two
    /// tables disagree. A worked check for "44x34": FirstFrom (31.2, 26.5) equals the
    /// "yaziyor-satir1-bas3-0-44x34" pen, and FirstTo (35.8, 26.5) equals the
    /// "yaziyor-satir1-2-44x34" pen. The "yaziyor-satir1-0/1-44x34" pens, at X 33.0 and 34.4, fall
    /// between them on the same line. The "55x43" and "66x51" entries match their pens in the same
    /// way.
    /// </summary>
    internal static readonly Dictionary<string, Page> Pages = new(StringComparer.Ordinal)
    {
        ["44x34"] = new(new PointF(31.200000f, 26.500000f), new PointF(35.800000f, 26.500000f), new PointF(30.500000f, 28.800000f), new PointF(33.500000f, 28.800000f)),
        ["55x43"] = new(new PointF(39.500000f, 33.500000f), new PointF(45.300000f, 33.500000f), new PointF(38.600000f, 36.400000f), new PointF(42.300000f, 36.400000f)),
        ["66x51"] = new(new PointF(46.900000f, 39.800000f), new PointF(53.700000f, 39.800000f), new PointF(45.800000f, 43.200000f), new PointF(50.200000f, 43.200000f)),
    };
}
