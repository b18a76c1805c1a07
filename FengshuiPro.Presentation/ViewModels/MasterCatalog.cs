/*
 * Supplies fixed reference content for the master and help screens. BuildMasterRows flattens four
 * hard-coded tables into display rows tagged with a block label: the eight trigrams, the eight
 * stars, the two life groups and three nine-period cycles. Glossary pairs each term with its
 * explanation, and Faq pairs keyword arrays with answer text. Nothing is computed or read from
 * outside, so the trigram, group and glossary texts repeat the same facts and must be kept
 * consistent by hand.
 */
using System.Collections.Generic;
using FortuneKit.Presentation;
using FengshuiPro.Core;

namespace FengshuiPro.Presentation.ViewModels;

/// <summary>本命卦・八游星（生気/天医/延年/伏位/禍害/六殺/五鬼/絶命）／東四命西四命・三元九運の一覧と、用語集・FAQを提供する。</summary>
public static class MasterCatalog
{
    /// <summary>本命卦8/東四命西四命/関係星/三元九運の一覧行を構築する。</summary>
    public static IReadOnlyList<MasterRow> BuildMasterRows()
    {
        // A new list is built on every call, so callers never share it. Rows keep insertion order:
        // 8 trigram rows, 8 star rows, 2 group rows and 3 period rows, 21 in all.
        var rows = new List<MasterRow>();
        // 本命卦 8卦
        foreach (var (no, name, reading, direction, element, group) in new[]
        {
            (1, "坎", "カン", "北", "水", "東四命"),
            (2, "坤", "コン", "西南", "土", "西四命"),
            (3, "震", "シン", "東", "木", "東四命"),
            (4, "巽", "ソン", "東南", "木", "東四命"),
            (6, "乾", "ケン", "西北", "金", "西四命"),  // 5(中央)は男/女で2/8に寄せる（単独8卦では割当外）
            (7, "兌", "ダ", "西", "金", "西四命"),
            (8, "艮", "ゴン", "東北", "土", "西四命"),
            (9, "離", "リ", "南", "火", "東四命")
        })
        {
            // Each trigram becomes one row. For example, (3, 震, シン, 東, 木, 東四命) gives the label "3
            // 震（シン）", the detail "伏位=東・五行木" and 東四命 as the last field. The 伏位 direction is the
            // trigram's own home direction.
            rows.Add(new MasterRow("本命卦8卦", $"{no} {name}（{reading}）", $"伏位={direction}・五行{element}", group));
        }
        // 八游星 8星
        foreach (var (name, rank, starName, element, themes) in new[]
        {
            ("生気", "最大吉", "貪狼", "木", "発展・活力・財運・事業"),
            ("天医", "大吉", "巨門", "土", "健康・無病・学業・財産"),
            ("延年", "中吉", "武曲", "金", "人間関係・恋愛・結婚・和合"),
            ("伏位", "小吉", "輔弼", "木", "安定・平穏・順調・無難"),
            ("禍害", "小凶", "禄存", "土", "虚弱・自信喪失・散財・不安"),
            ("六殺", "中凶", "文曲", "水", "口舌・賭博・負債・色情"),
            ("五鬼", "大凶", "廉貞", "火", "火災・事故・盗難・争い"),
            ("絶命", "最大凶", "破軍", "金", "厄災・破財・健康悪化"),
        })
        {
            // For example,
            // (生気, 最大吉, 貪狼, 木, …) yields "生気（最大吉）" and "貪狼・五行木", with the themes as the last
            // field.
            rows.Add(new MasterRow("八游星", $"{name}（{rank}）", $"{starName}・五行{element}", themes));
        }
        // 東四命・西四命
        rows.Add(new MasterRow("東西四命", "東四命", "坎・震・巽・離", "吉方=北/東/東南/南"));
        // These member lists must agree with the group column of the trigram table above. Nothing
        // links them, so editing one means editing the other.
        rows.Add(new MasterRow("東西四命", "西四命", "坤・乾・兌・艮", "吉方=西/西南/西北/東北"));
        // 三元九運（1運=20年・9運=180年。七運1984-2003=金／八運2004-2023=土）
        rows.Add(new MasterRow("三元九運", "七運", "1984–2003", "七赤・金"));
        rows.Add(new MasterRow("三元九運", "八運", "2004–2023", "八白・土（財）"));
        // The 現行運 marker is static text, so it stays on 九運 whatever the current date is.
        rows.Add(new MasterRow("三元九運", "九運", "2024–2043", "九紫・火（現行運）"));
        // Returned as IReadOnlyList, though the object is the List built above.
        return rows;
    }

    /// <summary>八宅／玄空飛星の用語集。</summary>
    public static readonly IReadOnlyList<GlossaryEntry> Glossary =
    [
        new GlossaryEntry("風水", "土地・建物・気の流れを扱う中国伝統の環境学。本ソフトは個人の生年＋性別から吉方位を読む「八宅派（本命卦）」を主とし、家の向きから運盤を立てる「玄空飛星派」を看板機能として備える"),
        new GlossaryEntry("本命卦", "生年（年境界に立春/旧正月）と性別から決まる8卦（坎・坤・震・巽・乾・兌・艮・離）。八宅派の核で、その人の吉方位・凶方位を定める。九星気学の「本命星」とは別系統なので混同しない"),
        new GlossaryEntry("Kua数", "本命卦に対応する番号（坎1・坤2・震3・巽4・乾6・兌7・艮8・離9。中央5は男→2/女→8）。生年下2桁のデジタル和Xから、男=10−X（2000年以降は9−X）・女=5+X（同6+X）で求める"),
        new GlossaryEntry("八宅派", "本命卦から各方位の吉凶（八游星）を割り出す流儀。Eight Mansions／Ba Zhai。個人の吉方位/凶方位を与える本ソフトの中核"),
        new GlossaryEntry("東四命・西四命", "本命卦の群分け。東四命=坎・震・巽・離（吉方は北/東/東南/南側）、西四命=坤・乾・兌・艮（吉方は西/西南/西北/東北側）。同じ群どうしは吉方位が重なり相性が良いとされる"),
        new GlossaryEntry("八游星", "本命卦から各方位に配る8つの星。四吉=生気・天医・延年・伏位、四凶=禍害・六殺・五鬼・絶命。方位の吉凶の度合いを表す"),
        new GlossaryEntry("生気", "最大吉の方位（星名=貪狼・木）。発展・活力・財運・事業に良い最良方位。玄関や活動の向きに用いる"),
        new GlossaryEntry("天医", "大吉の方位（星名=巨門・土）。健康・無病・学業・財産に良い。寝室の向きに用いる"),
        new GlossaryEntry("延年", "中吉の方位（星名=武曲・金）。人間関係・恋愛・結婚・和合に良い"),
        new GlossaryEntry("伏位", "小吉の方位（星名=輔弼）。本命卦自身の定位方位で、安定・平穏・順調を表す"),
        new GlossaryEntry("禍害", "小凶の方位（星名=禄存・土）。虚弱・自信喪失・散財・不安を招きやすい"),
        new GlossaryEntry("六殺", "中凶の方位（星名=文曲・水）。口舌・賭博・負債・色情に注意"),
        new GlossaryEntry("五鬼", "大凶の方位（星名=廉貞・火）。火災・事故・盗難・争いに注意"),
        new GlossaryEntry("絶命", "最大凶の方位（星名=破軍・金）。厄災・破財・健康悪化を招きやすい最凶方位"),
        new GlossaryEntry("玄空飛星派", "建物の向き（facing）と入居/建築の運期から、九宮（3×3）に運星・山星・向星を飛ばして家の吉凶を読む流儀。Xuan Kong Flying Star。本ソフトの看板機能"),
        new GlossaryEntry("三元九運", "1運20年・9運180年周期で巡る玄空の運期。七運1984–2003／八運2004–2023／九運2024–2043（現行運）。切替は立春が標準"),
        new GlossaryEntry("二十四山", "8方位を各3分割した24の方位（各15°）。玄空で家の向き（向）と座（向きの180°反対）を細かく定めるのに使う"),
        new GlossaryEntry("運星・山星・向星", "玄空九宮の各マスに入る3つの数。運星=その期の地盤、山星=人物・健康の座、向星=財・気運の向。山星と向星の組合せで部屋の吉凶を読む"),
        new GlossaryEntry("太歳・歳破", "太歳=その年の十二支がいる方位（動土・着工を避ける）。歳破=太歳の真向かい（対冲）の方位で、同じく注意する方位"),
        new GlossaryEntry("年境界（立春/旧正月）", "本命卦を出すときの「年」の切替時点。立春（約2/4）が本ソフトの既定（四柱推命と暦整合）。旧暦正月（春節）で切る流派もあり、1〜2月生まれで本命卦が変わりうる（流派により異なります）"),
    ];

    /// <summary>問い（キーワード）と答え。画面「使い方・ヘルプ」に出す。</summary>
    public static readonly IReadOnlyList<(string[] Keywords, string Answer)> Faq =
    [
        (new[] { "鑑定", "手順", "やり方", "始め", "入力", "実行", "生年月日", "性別", "本命卦" },
            "鑑定の手順: 左メニュー「鑑定実行」で氏名・生年月日・性別・鑑定テーマを入力し、「この内容で鑑定実行」を押します。風水・八宅は生年と性別から本命卦を立て、各方位の吉凶（吉方位/凶方位）を出します。"),
        (new[] { "方位", "盤", "見方", "八宅", "吉方", "凶方", "游星", "生気" },
            "方位盤の見方: 「八宅方位盤」画面に中央＝本命卦、周囲8マスに各方位の游星（生気・天医…）と吉凶を表示します。明るいマスが吉方位、灰色のマスが凶方位です。方位別の詳しい意味は「方位別詳細」で確認できます。"),
        (new[] { "年運", "流年", "太歳", "歳破", "吉日", "運気" },
            "年運の確認: 「年運」画面で各年の中宮九星・太歳/歳破の方位・その年に活きる吉方を表で確認できます。赤＝今年です。"),
        (new[] { "相性", "グループ", "家族", "チーム", "二人", "東四命", "西四命" },
            "相性鑑定: ご本人＝鑑定入力、相手を顧客から選び「相性鑑定」を押すと、本命卦の群（東四命/西四命）の重なりからテーマ別スコアと所見を表示します。「グループ相性」タブで家族・チームの総当たりも見られます。"),
        (new[] { "PDF", "保存先", "保存", "出力", "鑑定書", "印刷", "フォルダ", "場所" },
            "PDF鑑定書: 左メニュー「PDF出力」で標準版/要約版/年運/相性を作成します。「作成のたびに保存先を選ぶ」のチェックを外すと既定フォルダへ直接保存され、「保存先を変更」で既定の保存先を設定できます。"),
        (new[] { "玄空", "飛星", "九宮", "向き", "facing", "入居", "家", "運盤" },
            "玄空飛星（看板機能）: 「方位別詳細」画面で家の向き（方位角0–360）と入居/建築の年を入れて「玄空盤を作成」を押すと、3×3の九宮盤（運星/山星/向星）を表示します。家がある場合のみの任意機能です。"),
        (new[] { "AI", "仕上げ", "自然", "文章" },
            "AI文章仕上げ: 「鑑定文」画面の「AI文章仕上げ」で、鑑定文をより自然な日本語へ整えられます。処理はこのPC内で完結し、外部送信はありません。"),
        (new[] { "流派", "ユーザー定義", "計算", "設定", "境界", "立春" },
            "流派の変更: 左下「使用流派」で切り替えます。「流派・マスタ」画面で『ユーザー定義』流派の各項目（年境界・男女規則・玄空作盤法・運境界）を選んで保存できます。"),
        (new[] { "バックアップ", "復元" },
            "バックアップ: 「設定」→「バックアップ作成」で顧客データを暗号化して書き出します。保存先はドキュメント\\FengshuiPro\\Backups です。"),
        (new[] { "顧客", "登録", "予約", "売上", "択日" },
            "顧客・予約・売上: 「顧客管理」で顧客を登録、「予約・売上」で予約・売上・択日（吉日カレンダー）を管理できます。"),
        (new[] { "ライセンス", "認証", "製品版", "認証キー", "体験版" },
            "ライセンス認証: 購入時にお渡しするライセンスキーを「手動認証」画面に貼り付けて「認証を実行」すると製品版になります。インターネット接続は不要です。"),
    ];
}
