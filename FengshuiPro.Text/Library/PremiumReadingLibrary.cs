/*
 * Gathers prepared reading entries from several category libraries into one combined list, built
 * once on first request and cached for the life of the process. SanyuanPeriodLibrary holds the
 * nine period entries and finds one by its period number. Its static list is built when that class
 * is first used, and BuildAllEntries copies it into the combined list along with the other
 * categories. Callers only read the entries; neither list is changed after it is built.
 */
namespace FengshuiPro.Text.Library;

/// <summary>
/// Key tells entries apart within a Category; for period entries it is the period number written as
/// digits, such as "9".
/// </summary>
public sealed record PremiumReadingEntry(string Category, string Key, string Title, string Body);

public static class PremiumReadingLibrary
{
    /// <summary>
    /// Lazy in its default thread-safe mode runs BuildAllEntries at most once, even if several
    /// threads ask at the same time, so every caller shares one list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PremiumReadingEntry>> AllEntriesLazy = new(BuildAllEntries);

    public static bool Enabled { get; set; }

    /// <summary>
    /// Returns the same cached instance on every call. The first call pays the cost of building the
    /// whole list.
    /// </summary>
    public static IEnumerable<PremiumReadingEntry> AllEntries()
    {
        return AllEntriesLazy.Value;
    }

    /// <summary>
    /// The order of the AddRange calls sets the order of the combined list, so category blocks
    /// appear in this sequence. Duplicates across libraries are kept as they are, and each
    /// library's Entries is read here for the first time if nothing touched it earlier.
    /// </summary>
    private static IReadOnlyList<PremiumReadingEntry> BuildAllEntries()
    {
        var entries = new List<PremiumReadingEntry>();
        entries.AddRange(GuaDomainLibrary.Entries);
        entries.AddRange(GuaDirectionLibrary.Entries);
        entries.AddRange(StarRoomLibrary.Entries);
        entries.AddRange(AnnualStarGuaLibrary.Entries);
        entries.AddRange(SanyuanPeriodLibrary.Entries);
        entries.AddRange(CompatibilityPairLibrary.Entries);
        entries.AddRange(XuankongPairLibrary.Entries);
        entries.AddRange(HomeCareThemeLibrary.Entries);
        return entries;
    }
}

public static class SanyuanPeriodLibrary
{
    /// <summary>
    /// Built once when the class is first used. Entries then hands out this same list without
    /// copying it.
    /// </summary>
    private static readonly IReadOnlyList<PremiumReadingEntry> All = BuildEntries();

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    /// <summary>
    /// Values outside 1 to 9 return null before any search. Otherwise it scans the list in order
    /// and compares the Key text. For example, Find(9) looks for "9" and gets the last entry, while
    /// Find(0) returns null at once.
    /// </summary>
    public static PremiumReadingEntry? Find(int period)
    {
        if (period < 1 || period > 9) return null;
        return All.FirstOrDefault(e => e.Key == period.ToString());
    }

    /// <summary>
    /// Nine entries in period order, one through nine. They share a category, and each Key is the
    /// matching digit that Find looks up.
    /// </summary>
    private static List<PremiumReadingEntry> BuildEntries() => new()
    {
        new("三元九運", "1", "三元九運「1運（上元）」一白水星", "三元九運の1運は、一白水星が運星となる上元のはじめの20年です。西暦では1864年から1883年が前回の1運にあたり、次の巡りは2044年から2063年です。一白は水の気で、洛書の定位は北。流れ、知恵、人との静かな縁、水かさを増やすように蓄える性質が、この運の基調として読まれます。玄空飛星では、1運に入居した家の運盤で一白が中宮へ入り、そこから九宮へ星が巡ります。個人の暮らしに引き寄せるなら、北の方位を清潔に保ち、水まわりを丁寧に使うことが、1運らしい落ち着きを取り入れる近道です。ご自身の八宅盤では、北が何の游星に当たるかを合わせて読むと、運の流れを暮らしの向きに結びつけやすくなります。運は傾向を示す目安であり、結果を約束するものではありません。"),
        new("三元九運", "2", "三元九運「2運（上元）」二黒土星", "三元九運の2運は、二黒土星が運星となる上元の第二期です。西暦では1884年から1903年が前回の2運にあたり、次の巡りは2064年から2083年になります。二黒は土の気で、定位は西南。大地のように受け止め、育て、支える性質が時代の基調とされ、堅実さや家庭、足元の積み重ねが重んじられる期間と読まれます。玄空飛星では、2運に入居した家の運盤で二黒が中宮に入り、運星・山星・向星の巡りが決まります。個人の暮らしに重ねるなら、西南の方位を整え、陶器や布で温かみのある空間をつくると、運星の気に寄り添いやすくなります。二黒は体調への気配りも読み筋に含むため、休息の場を確保する意識が助けになります。運の見立ては傾向であり、未来を約束するものではありません。"),
        new("三元九運", "3", "三元九運「3運（上元）」三碧木星", "三元九運の3運は、三碧木星が運星となる上元の締めくくりの20年です。西暦では1904年から1923年が前回の3運にあたり、次の巡りは2084年から2103年に当たります。三碧は木の気で、定位は東。朝日が昇るように、新しい動き、行動力、声や情報の勢いが芽吹く性質を持つとされ、活気と同時に、気が立ちやすい面も読み筋に含まれます。玄空飛星では、3運に入居した家の運盤で三碧が中宮に入り、各宮の山星・向星の巡りが変わります。個人の暮らしに重ねるなら、東の方位を明るく風通しよく保ち、朝の光を取り入れる習慣が、運星の気に寄り添う方法になります。言葉づかいを穏やかにする意識も、この運の活気を良い方向へ整える助けになります。運は傾向の目安であり、結果を約束するものではありません。"),
        new("三元九運", "4", "三元九運「4運（中元）」四緑木星", "三元九運の4運は、四緑木星が運星となる中元のはじめの20年です。西暦では1924年から1943年が前回の4運にあたり、次の巡りは2104年から2123年です。四緑は木の気で、定位は東南。風が運ぶように、縁、信用、学び、文筆、遠方との交流が広がる性質として読まれ、柔らかな調整力が重んじられる期間とされます。玄空飛星では、4運に入居した家の運盤で四緑が中宮へ入り、星の巡りに応じて宮ごとの読みが変わります。個人の暮らしに重ねるなら、東南の方位の風通しを良くし、玄関まわりを整えて人を迎える準備をしておくと、運星の気に寄り添いやすくなります。手紙や連絡をこまめに返すといった小さな習慣も、この運の信用を育てる土台です。運の見立ては傾向であり、結果を約束するものではありません。"),
        new("三元九運", "5", "三元九運「5運（中元）」五黄土星", "三元九運の5運は、五黄土星が運星となる中元の中ほどの20年です。西暦では1944年から1963年が前回の5運にあたり、次の巡りは2124年から2143年になります。五黄は土の気で、洛書では中央に座るため、定位の方位を持ちません。中心の重みと変化の大きさを併せ持つ星で、物事が極まりやすく、節目や組み直しの色合いが強い期間と読まれます。玄空飛星では、5運に入居した家の運盤は中宮に五黄を置いて九宮へ巡り、運星そのものが中央に座る形になります。個人の暮らしに重ねるなら、特定の方位よりも家の中心にあたる場所をすっきり空け、古い物を溜めずに回すことが、運星の気を穏やかに受け止める方法です。ご自身の八宅盤で、運星の定位方位による対応が出ない点も、5運の特徴です。運は傾向であり、結果を約束するものではありません。"),
        new("三元九運", "6", "三元九運「6運（中元）」六白金星", "三元九運の6運は、六白金星が運星となる中元の締めくくりの20年です。西暦では1964年から1983年が前回の6運にあたり、次の巡りは2144年から2163年です。六白は金の気で、定位は西北。天のように高く、権威、決断、規律、目上との縁や計画性を重んじる性質として読まれ、責任ある立場や公の場での役割が重くなりやすい期間とされます。玄空飛星では、6運に入居した家の運盤で六白が中宮に入り、宮ごとの山星・向星の組み合わせが決まります。個人の暮らしに重ねるなら、西北の方位に整頓された書斎や仕事場を置き、玄関の格式を保つことが、運星の気に寄り添う近道です。背伸びをせず、筋の通った計画を紙に書き出す習慣も、この運の落ち着きを取り入れる助けになります。運の見立ては傾向であり、結果を約束するものではありません。"),
        new("三元九運", "7", "三元九運「7運（下元）」七赤金星", "三元九運の7運は、七赤金星が運星となる下元のはじめの20年です。西暦では1984年から2003年が前回の7運にあたり、次の巡りは2164年から2183年になります。七赤は金の気で、定位は西。沢のように人が集まり、楽しみ、会話、金銭の出入りが賑やかになる性質として読まれ、喜びを分かち合う場が増える期間とされます。玄空飛星では、7運に入居した家の運盤で七赤が中宮に入り、各宮の運星・山星・向星が変わります。個人の暮らしに重ねるなら、西の方位の窓まわりを明るく保ち、食卓や団らんの場を整えると、運星の気に寄り添いやすくなります。楽しさに偏りすぎないよう、お金の出入りを記録に残す習慣を持つことも、この運の賑わいを穏やかに整えるコツです。運は傾向を示す目安であり、結果を約束するものではありません。"),
        new("三元九運", "8", "三元九運「8運（下元）」八白土星", "三元九運の8運は、八白土星が運星となる下元の中ほどの20年です。西暦では2004年から2023年が直近の8運にあたり、次の巡りは2184年から2203年です。八白は土の気で、定位は東北。山のようにどっしりと構え、蓄え、不動産、変化の節目、受け継ぐものを守る性質として読まれ、積み上げたものを整理して次へ切り替える色合いを持つ期間とされます。玄空飛星では、8運に入居した家の運盤で八白が中宮に入ります。入居の年が2004年から2023年にあたる家は、この運の盤で読まれます。そこから山星・向星が九宮へ巡り、各宮の読みが決まります。個人の暮らしに重ねるなら、東北の方位を片付けて明るく保ち、収納を整えることが運星の気に寄り添う方法です。運の見立ては傾向であり、結果を約束するものではありません。"),
        new("三元九運", "9", "三元九運「9運（下元）」九紫火星", "三元九運の9運は、九紫火星が運星となる下元の締めくくりの20年です。西暦では2024年から2043年がまさに現在の9運にあたり、次の巡りは2204年から2223年になります。九紫は火の気で、定位は南。明るく燃える火のように、表現、学び、美、名声、直感と熱意が前に出る性質として読まれ、注目や評価の話が動きやすい期間とされます。玄空飛星では、2024年以降に入居する家の運盤で九紫が中宮に入ります。個人の暮らしに重ねるなら、南の方位の窓まわりを明るく整え、照明を適切に保つと、運星の気に寄り添いやすくなります。火まわりと電気の安全点検を怠らず、華やかさの裏で休息の時間を確保することも大切です。運は傾向を示す目安であり、結果を約束するものではありません。")
    };
}
