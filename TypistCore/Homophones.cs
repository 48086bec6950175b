/*
 * Maps each character in a fixed table of Chinese homophone groups to the other characters of its
 * group, so callers can look up likely same-sound substitutes. The table is turned into a
 * dictionary once, when the class is first used, and the public members only read that dictionary.
 */
namespace TypistCore;

using System.Collections.Generic;
using System.Linq;

public static class Homophones
{
    // 同音字组 — 一级字表
    private static readonly string[] RawGroups =
    [
        "的得地","在再载","作做坐座昨","他她它","那哪拿",
        "以已意义亿","是事时实使式试市世示势","有又右友由油","到道倒导岛",
        "和合河何核","就旧九久酒救","会回汇惠挥","后候厚侯","想向象像相项香",
        "要药摇邀咬","个各格隔歌","们门闷","中种重众钟终","生声升胜省剩",
        "成城承程诚呈","应影映英迎硬","于与语育预遇玉雨","而儿二耳","如入儒",
        "分份粉奋","自字子资紫","力立利历理里李礼离例","全权泉劝圈","定订顶丁",
        "行形型性兴姓星","用永勇拥佣","度渡读独毒","明名命鸣铭","因音阴引印银",
        "为位未维围委味伟","心新信辛薪欣","期其奇起气器齐","见建健件间简减检",
        "现线限先显险县","制治致至只知之直值职支","主住注助著祝朱","化话画华划花",
        "题提体替踢","问文闻稳温吻","经京精景警竟净静","过国果锅裹","好号耗豪毫",
        "高搞告稿膏","感敢赶干甘","觉角决绝脚","书输树数属述熟","发法罚乏伐",
        "方防房放访芳","关观管官馆惯","来莱赖","看砍刊坎","科可课客刻克渴",
        "两亮量辆良凉","平评苹瓶凭","前钱浅签千迁","情清请轻晴青","去取曲趣区驱",
        // 二级更常遇到的同音错字
        "然燃染","人仁认任忍","上伤商尚赏","少绍烧稍","手首受收守瘦",
        "水睡税","思司死四私丝撕","所索锁缩","太台态抬泰","天添田甜填",
        "听停挺厅庭","同通统痛童铜","完万晚湾玩碗","王网往忘望旺","无物五务误武屋",
        "下夏吓虾侠","些写谢血鞋协","学雪穴","样养阳洋扬","也业页夜叶野",
        "元员原院远园源","月越阅约跃","张长章涨掌","找照招赵朝","这着者折哲",
        "真针珍阵镇","正整政争挣征","走奏邹","最罪嘴醉","比笔必毕币避",
        "部不步布补","才材财裁采彩","常场唱厂尝","打大达答搭","但淡蛋弹单担",
        "当档挡党","等灯登邓","第底低敌","对队兑","多夺朵躲",
        "非飞费肥废","该改盖概","跟根更艮","广光逛","还孩海害骇",
        "很恨狠","或活火货获","几机己及急记级济即既","家加假价架甲佳",
        "将讲奖降江姜","教交叫较焦","接街结解节界借姐","今金进近紧尽仅",
        "空控孔恐","老劳牢捞","了料聊疗","能嫩","你泥尼逆",
        "年念粘碾","什深神身申审甚","我握卧沃","系西希习细洗息喜",
        "小校笑效消销晓","总纵宗综","把吧爸八拔","被备倍北背杯","别憋瘪",
        "从丛聪葱","出初除处楚触","头投透偷","图突土途吐",
    ];

    /// <summary>
    /// True only for characters that appear in some group of two or more characters.
    /// </summary>
    public static bool HasAlternatives(char c) => Index.ContainsKey(c);
    /// <returns>输入字符的同音替代字（不含自身）；不存在时为空。</returns>
    public static IReadOnlyList<char> Alternatives(char c)
        => Index.TryGetValue(c, out var alts) ? alts : [];
    /// <summary>
    /// Counts distinct characters, so a character listed in several groups counts once.
    /// </summary>
    public static int IndexedCharacterCount => Index.Count;

    /// <summary>
    /// A character keeps the alternatives from the first group it appears in, and later groups
    /// never overwrite it. For "那哪拿", '哪' gets ['那','拿'], with every copy of the character itself
    /// filtered out.
    /// </summary>
    private static Dictionary<char, char[]> Build()
    {
        var dict = new Dictionary<char, char[]>();
        foreach (var g in RawGroups)
        {
            if (g.Length < 2) continue;
            foreach (var c in g)
                if (!dict.ContainsKey(c))
                    dict[c] = [.. g.Where(x => x != c)];
        }
        return dict;
    }

    /// <summary>
    /// This must stay below RawGroups because static initializers run in textual order and Build
    /// reads RawGroups.
    /// </summary>
    private static readonly Dictionary<char, char[]> Index = Build();
}
