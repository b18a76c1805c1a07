/*
 * The four entry libraries that the generators and PremiumReadingLibrary name but whose texts the
 * files do not hold: per trigram and domain, per trigram and direction, per trigram pair, and per
 * flying-star pair. Keys follow the other libraries ("kan|love", "kan|north", "kan|li", "8|9").
 * Their lists are empty, so every Find returns null and callers drop the entry.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Text.Library;

public static class GuaDomainLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = [];

    public static PremiumReadingEntry? Find(Trigram gua, string domainKey) =>
        Entries.FirstOrDefault(e => e.Key == $"{PremiumReadingKeys.Gua(gua)}|{domainKey}");
}

public static class GuaDirectionLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = [];

    public static PremiumReadingEntry? Find(Trigram gua, Direction8 direction) =>
        Entries.FirstOrDefault(e => e.Key == $"{PremiumReadingKeys.Gua(gua)}|{PremiumReadingKeys.Direction(direction)}");
}

public static class CompatibilityPairLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = [];

    public static PremiumReadingEntry? Find(Trigram a, Trigram b) =>
        Entries.FirstOrDefault(e => e.Key == $"{PremiumReadingKeys.Gua(a)}|{PremiumReadingKeys.Gua(b)}");
}

public static class XuankongPairLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = [];

    public static PremiumReadingEntry? Find(int mountainStar, int facingStar) =>
        Entries.FirstOrDefault(e => e.Key == $"{mountainStar}|{facingStar}");
}
