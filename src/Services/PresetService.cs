/*
 * Keeps a catalogue of keyboard sound presets in memory. Built-in templates are assembled in code
 * at construction, and custom presets are read from any folder under the presets directory that
 * holds a preset.json. Templates are seeded into the live map first, so a stored folder whose Id
 * equals a template Id is ignored. Summaries and cards resolve each key's down and up references
 * ("builtin:pack/file", "switch:id/file" or a preset-relative "sounds/file") into pack ids. Edits
 * are cloned and written through SavePreset, which refuses built-ins. ZIP export and import
 * rewrite those references so clips and non-built-in switch packs travel inside the package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FenroRio.Audio;
using FenroRio.Compat;
using FenroRio.Models;
using Newtonsoft.Json;

namespace FenroRio.Services
{
    /// <summary>
    /// 自定义/内置方案仓库（方案名、音效配置微调、并从写入方案目录），路径与读写。
    /// </summary>
    public sealed class PresetService
    {
        /// <summary>
        /// Passed in by the constructor. Used here to preload presets, resolve and read sound
        /// files, and invalidate a cached path after a new WAV is written.
        /// </summary>
        private readonly SoundLibraryService _soundLibrary;
        /// <summary>
        /// Master copies of every built-in preset, keyed case-insensitively by Id and filled only
        /// by AddTemplate during construction. SavePreset, RenamePreset and the borrow methods
        /// check this map as well as the IsBuiltIn flag, so an Id listed here is refused even if an
        /// object's flag has been cleared. ResetBuiltInPreset rebuilds entries from it.
        /// </summary>
        private readonly Dictionary<string, PresetConfig> _builtInTemplates =
            new Dictionary<string, PresetConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Live presets the UI sees: entries built from the templates plus every custom preset
        /// loaded, saved or imported. The case-insensitive comparer means "Builtin-Blue" finds the
        /// same entry as "builtin-blue", and it also decides which Ids count as duplicates when
        /// loading.
        /// </summary>
        private readonly Dictionary<string, PresetConfig> _presets =
            new Dictionary<string, PresetConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set once in the constructor to dataDir/presets. Every custom preset lives in a subfolder
        /// named by SanitizeId of its Id.
        /// </summary>
        public string PresetsRootDir { get; }

        /// <summary>
        /// The four keys, in this order, whose effective down and up packs are reported on each
        /// summary card by ExtractTesterKeys.
        /// </summary>
        private static readonly string[] TesterKeyIds = { "KeyA", "Tab", "Enter", "Space" };

        /// <summary>
        /// Order matters here. LoadAllPresets seeds _presets from _builtInTemplates and skips
        /// stored files whose Id is a template Id, so the templates must be built first. The
        /// presets folder is created up front so the directory scan and later saves never meet a
        /// missing root.
        /// </summary>
        public PresetService(string dataDir, SoundLibraryService soundLibrary)
        {
            _soundLibrary = soundLibrary;
            PresetsRootDir = Path.Combine(dataDir, "presets");
            Directory.CreateDirectory(PresetsRootDir);

            InitBuiltInTemplates();
            LoadAllPresets();
        }

        /// <summary>
        /// Maps an Id to its folder. For example "my preset!" gives PresetsRootDir\my_preset_, and
        /// an Id with no characters at all gives PresetsRootDir\preset.
        /// </summary>
        public string GetPresetDir(string presetId)
        {
            return Path.Combine(PresetsRootDir, SanitizeId(presetId));
        }

        // ------------------------------------------------------------------ 内置模板
        private void InitBuiltInTemplates()
        {
            // 麻将石子（Gasket+PE 垫厚 PBT）
            AddTemplate(CreateBuiltInPack("builtin-mahjong", "麻将音 · 石子客制化",
                "Gasket+PE 垫厚 PBT 麻将石子音，按下温润厚实、抬起清脆空腔混声", "mahjong", "linear"));
            // 雨滴（PC 板音锤提前撞顶）
            AddTemplate(CreateBuiltInPack("builtin-raindrop", "雨滴音 · 奶油水润",
                "PC 定位板提前触底奶油水润雨滴音，清透水润、连击如细雨敲窗极度解压", "raindrop", "linear"));
            // 青瓷（实心反射）
            AddTemplate(CreateBuiltInPack("builtin-ceramic", "青瓷音 · 陶瓷键帽",
                "釉面陶瓷键帽特有非谐波脆瓷叩击，清越透亮、大键自带雅致瓷鸣", "ceramic", "linear"));
            // 静音冰晶（环状硅胶+厚度衰减）
            AddTemplate(CreateBuiltInPack("builtin-silent", "静音冰晶 · 深夜软弹",
                "硅胶导轨消音垫双层阻尼，削去尖锐高频，深夜码字与语音开黑零干扰", "silent", "linear"));
            // 经典樱桃四大线性轴（教科书级轴体音）
            AddTemplate(CreateBuiltInPack("builtin-red", "红轴音 · 静音绵密",
                "经典樱桃红轴精润线性低噪触底，柔和静音，深夜打字首选", "red", "linear"));
            // Each single-pack template passes a pack folder name, and that name becomes every
            // clip path. For example "silver" gives the defaults builtin:silver/normal_down_1.wav
            // and builtin:silver/normal_up_1.wav. The last argument is stored as Category and
            // shown on the card. AddTemplate keys by Id, so a repeated Id would replace the
            // earlier entry. Display order comes from BuiltInOrder, not from the order of these
            // calls.
            AddTemplate(CreateBuiltInPack("builtin-silver", "银轴音 · 极速电竞",
                "经典樱桃银轴极短键程、利落高频干脆爆发，FPS 与节奏游戏首选", "silver", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-black", "黑轴音 · 沉稳重压",
                "经典樱桃黑轴重克数直下直上，沉稳扎实、厚重干脆无多余杂音", "black", "linear"));
            // 客制化线性自定义轴体
            AddTemplate(CreateBuiltInPack("builtin-milk_yellow", "奶黄轴 · 闷响石子",
                "佳达隆乳壳经典闷润线性，圆润中低频石子声，耐听不刺耳", "milk_yellow", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-oil_king", "黑金油王 · 深沉低炮",
                "全尼龙厚润长弹簧，超深沉低音炮触底与干脆回弹", "oil_king", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-cream", "冰淇淋 · 全POM脆滑",
                "全 POM 材质干爽微磨砂质感，加长音柱清脆触底", "cream", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-tangerine", "金橘轴 · UHMWPE清响",
                "UHMWPE 顺滑壳体带来明亮清朗的中高频线性回弹", "tangerine", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-alpaca", "羊驼轴 · JWK均衡脆",
                "经典 JWK 尼龙底+PC盖，干净均衡的客制化教科书嗒嗒声", "alpaca", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-ink_black", "黑墨水 · 透壳凝脂",
                "烟熏透壳厚润凝脂质感，沉实中带细腻弹性余韵", "ink_black", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-matcha", "抹茶拿铁 · 奶油软绵",
                "Poron 棉配厚润长弹簧，绵软低疲劳奶油敲击体验", "matcha", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-quartz", "粉晶石英 · 玻璃透亮",
                "全 PC 透明壳体搭配加长轴心，高频晶莹透亮如敲击粉晶", "quartz", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-lavender", "薰衣草 · 尼龙哑光",
                "全尼龙壳体干燥微哑光的复古韵律感线性轴", "lavender", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-rosewood", "花梨木 · 实木腔体",
                "实木定制外壳带来的温润木质中低频泛音共鸣", "rosewood", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-magnetic", "磁玉轴 · Hall极净",
                "霍尔磁轴无弹片杂音，极度干净利落的垂直触底与极速回弹", "magnetic", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-gold_pink", "金粉轴 · 轻盈码字",
                "轻克数柔弹高频微响，高速连击轻巧灵动不震手", "gold_pink", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-flame_red", "烈焰红 · 集中脆麻",
                "加长轴心高频聚拢脆麻将音，颗粒感颗颗分明", "flame_red", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-alu_cnc", "铝坨坨 · 金属共鸣",
                "无棉 CNC 铝合金外壳+铜定，清冽冷色调金属腔体泛音", "alu_cnc", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-peach_silent", "水蜜桃 · 静音微弹",
                "环状硅胶静音垫，比静音冰晶更温暖圆润的软桃触底", "peach_silent", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-ivory", "象牙白 · 厚PBT沉韵",
                "1.7mm 加厚 PBT 键帽配合 FR4 定位板，温润厚实的米白象牙声", "ivory", "linear"));
            AddTemplate(CreateBuiltInPack("builtin-obsidian_lin", "黑曜石 · 脆硬HIFI",
                "高硬度 POK 轴心+碳纤维定位板，清脆果断的高速 HIFI 石子撞击", "obsidian_lin", "linear"));

            // 经典樱桃段落轴（教科书级轴体音）
            AddTemplate(CreateBuiltInPack("builtin-blue", "青轴音 · 脆爽段落",
                "经典樱桃青轴两段式清脆 Click 段落感与利落复位回弹声", "blue", "tactile"));
            // Same pattern with Category "tactile". These templates differ from the linear ones
            // only in pack folder and category; the key roles that get overrides are identical.
            AddTemplate(CreateBuiltInPack("builtin-jade", "翡翠轴 · 强脆扭簧",
                "Box Jade / 绿轴强脆厚扭簧双响 Clicky，按下抬起都有清越金属咔哒", "jade", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-holypanda", "圣熊猫 · 饱满大段落",
                "客制化传奇 Holy Panda 提前大段落音，饱满扎实、回弹干脆有弹性", "holypanda", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-buckling", "屈蹲弹簧 · Model M",
                "致敬 IBM Model M 经典屈蹲弹簧，清脆敲击后伴随金属螺旋弹簧震颤余韵", "buckling", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-brown", "茶轴音 · 办公微段落",
                "温和克制的经典樱桃茶轴微段落手感，干净不刺耳，适合办公码字", "brown", "tactile"));

            // 客制化线性段落轴体
            AddTemplate(CreateBuiltInPack("builtin-boba_u4t", "U4T 奶茶 · 提前大段",
                "经典 Thocky 提前大段落轴，浑厚圆润下压+扎实强回弹", "boba_u4t", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-boba_u4", "U4 静音茶 · 消音段落",
                "静音大段落代表，保留清晰肉感磕碰却极度消音克制", "boba_u4", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-zealios", "紫罗兰 V2 · 水晶强段",
                "透明 PC 壳强锐段落，脆亮玻璃质感回弹", "zealios", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-kiwi", "奇异果 · 翠绿脆段",
                "T1 系脆绿透明壳段落，水润跳跃、中高频清亮活泼", "kiwi", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-box_navy", "厚海蓝 · 重磅扭簧",
                "加粗扭簧重磅双击 Clicky，清脆炸裂如小钢炮", "box_navy", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-box_white", "白枭轴 · 轻脆扭簧",
                "轻量 Clickbar 单咔哒，轻快爽脆不震手", "box_white", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-mx_green", "重青绿 · 重手强青",
                "樱桃重克数强段落，低沉稳重的硬核咔哒声", "mx_green", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-mx_clear", "白轴 · 重阻尼大茶",
                "渐进式重阻尼经典段落，稳重扎实老牌程序员风", "mx_clear", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-amber_alps", "琥珀 Alps · 复古弹片",
                "复古机械金属弹片双阶触点，独特清冽铁片咔嚓声", "amber_alps", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-blueberry", "蓝莓轴 · 双阶长段",
                "全 POM 双阶长行程大段落，沉厚粘韧的双峰触感音", "blueberry", "tactile"));
            AddTemplate(CreateBuiltInPack("builtin-sunflower", "向日葵 · POM脆段",
                "T1 POM 壳体脆感段落，中频清晰明亮、干脆不拖沓", "sunflower", "tactile"));

            // 独特与特色键帽音
            AddTemplate(CreateBuiltInPack("builtin-topre", "静电容 · HHKB噗噗音",
                "招牌橡胶碗低频“噗”折叠声 + 清亮滑块回弹“哒”，程序员情怀之选", "topre", "special"));
            // Category "special" groups packs that are not switch recordings. CreateBuiltInPack
            // still expects each of them to provide the same space, enter, big and mod clip names.
            AddTemplate(CreateBuiltInPack("builtin-typewriter", "复古打字机 · 机械黄铜",
                "金属字锤敲击滚筒声，回车键附带自然余韵的经典黄铜叮当铃", "typewriter", "special"));
            AddTemplate(CreateBuiltInPack("builtin-muyu", "木鱼音 · 功德禅意",
                "温润中空梨花木鱼敲击共鸣，敲一行代码功德 +1，极度解压", "muyu", "special"));
            AddTemplate(CreateBuiltInPack("builtin-bamboo", "竹韵音 · 翠竹空鸣",
                "空心青竹叩击清响，比木鱼更清亮轻快，空格竹节共鸣清爽解压", "bamboo", "special"));
            AddTemplate(CreateBuiltInPack("builtin-kalimba", "卡林巴 · 拇指八音",
                "温润木箱敲击叠加柔和金属簧片泛音，回车清亮双音治愈系打字体验", "kalimba", "special"));
            AddTemplate(CreateBuiltInPack("builtin-chiptune", "像素芯片 · 8-Bit 掌机",
                "复古掌机 8-Bit 方波脉冲按键音，回车附带经典双音金币确认音效", "chiptune", "special"));
            AddTemplate(CreateBuiltInPack("builtin-gong", "铜锣戏韵 · 金石清鸣",
                "轻巧桌面指尖铜锣清鸣，短促金石微颤余韵而不刺耳", "gong", "special"));
            AddTemplate(CreateBuiltInPack("builtin-rainstick", "雨棍沙铃 · 颗粒潮汐",
                "天然木筒沙铃刷动质感，细腻颗粒微噪叠层带来 ASMR 解压体验", "rainstick", "special"));

            // ==========================================
            // 12 套精选内置混搭预设（开箱即用、无版权、免费开放）
            // ==========================================
            AddTemplate(CreateMixClassic4());
            // The mixed presets come from their own factories with Category "hybrid". Each one
            // combines clips from several packs, chosen per key by role, zone or explicit key Id.
            AddTemplate(CreateMixGamingFps());
            AddTemplate(CreateMixCoderStudio());
            AddTemplate(CreateMixZenTypewriter());
            AddTemplate(CreateMixHiFiMahjong());
            AddTemplate(CreateMixPorcelainBamboo());
            AddTemplate(CreateMixRetro8Bit());
            AddTemplate(CreateMixLullaby());
            AddTemplate(CreateMixVintageIbm());
            AddTemplate(CreateMixLinearHall());
            AddTemplate(CreateMixTactileVault());
            AddTemplate(CreateMixAsmrWood());
        }

        // ------------ 混搭辅助工具（内置混合预设）
        private static string RoleSound(string pack, string role, bool isDown)
        {
            // Builds a built-in clip reference for one key role and phase. For example
            // RoleSound("blue", "enter", true) gives "builtin:blue/enter_down.wav", and
            // RoleSound("red", "normal", false) gives "builtin:red/normal_up_1.wav".
            string sfx = isDown ? "down" : "up";
            switch (role)
            {
                case "space":
                    return "builtin:" + pack + "/space_" + sfx + ".wav";
                case "enter":
                    return "builtin:" + pack + "/enter_" + sfx + ".wav";
                case "big":
                    return "builtin:" + pack + "/big_" + sfx + ".wav";
                case "mod":
                    return "builtin:" + pack + "/mod_" + sfx + ".wav";
                default:
                    // Any role not listed above, including "normal" and null, falls back to the
                    // first normal-key clip. Only this clip name carries the "_1" suffix.
                    return "builtin:" + pack + "/normal_" + sfx + "_1.wav";
            }
        }

        /// <summary>
        /// Builds one key override whose down clip comes from downPack and whose up clip comes from
        /// upPack, both using the same role clip names. Pitch and gain offsets default to 0, so a
        /// call that gives only downGain changes nothing else.
        /// </summary>
        private static KeySoundOverride MakeHybridKey(string downPack, string upPack, string role, float downPitch = 0f, float downGain = 0f, float upPitch = 0f, float upGain = 0f)
        {
            return new KeySoundOverride
            {
                Down = new PhaseSoundConfig
                {
                    Sound = RoleSound(downPack, role, true),
                    PitchKey = downPitch,
                    GainDb = downGain
                },
                Up = new PhaseSoundConfig
                {
                    Sound = RoleSound(upPack, role, false),
                    PitchKey = upPitch,
                    GainDb = upGain
                }
            };
        }

        // ------------ 1. 混搭 · 樱桃四大经典 (Balanced Classic, Free)
        private static PresetConfig CreateMixClassic4()
        {
            // Every mix factory follows this shape. Global holds the defaults that any key with no
            // matching branch falls back to; here that means alpha keys press with the brown clip
            // and release with the red one. The loop then gives overrides only to the keys its
            // branches pick out.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-classic4",
                Name = "混搭 · 樱桃四大经典",
                Author = "哒哒键音 默认混搭",
                Description = "默认免费开放：字母区茶轴按下+红轴柔和抬起，空格/Shift/小键盘沉稳黑轴，Esc/回车/方向键清脆青轴",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:brown/normal_down_1.wav",
                    DefaultUpSound = "builtin:red/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            // Branches are tested in order and the first match wins. An Enter-role key matches the
            // first test and gets the blue enter clips with +0.5 dB down gain, so it never reaches
            // the numpad or other later tests.
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Id == "Escape" || def.Role == "enter" || def.Zone == "nav" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("blue", "blue", def.Role == "enter" ? "enter" : "normal", downGain: def.Role == "enter" ? 0.5f : 0f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("black", "brown", "space", downGain: 1.0f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", "big", downGain: 0.5f);
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", def.Role == "enter" ? "enter" : (def.Role == "big" ? "big" : "normal"));
                else if (def.Zone == "func" || def.Zone == "number")
                    p.Keys[def.Id] = MakeHybridKey("red", "red", "normal");
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("brown", "red", "mod");
            }
            return p;
        }

        // ------------ 2. 混搭 · 客制化极品麻将 (High-Fidelity, Free)
        private static PresetConfig CreateMixHiFiMahjong()
        {
            // In this mix, space and big keys press with one pack and release with mahjong. The
            // space down clip also gets PitchKey −1 and +1 dB gain. Alpha keys use the Global
            // mahjong down and raindrop up defaults.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-hifi",
                Name = "混搭 · 客制化极品麻将",
                Author = "哒哒键音 精选混搭",
                Description = "字母区麻将按下+雨滴抬起双层混声，大键静电容厚实触底，回车圣熊猫爽脆确认，小键盘沉稳黑轴",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:mahjong/normal_down_1.wav",
                    DefaultUpSound = "builtin:raindrop/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                // Role tests come before Escape and the zone tests. A numpad Enter is therefore
                // caught by the enter branch and gets the holypanda clips.
                if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("topre", "mahjong", "space", downPitch: -1f, downGain: 1.0f);
                else if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("holypanda", "holypanda", "enter", downGain: 0.5f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("topre", "mahjong", "big", downGain: 0.5f);
                else if (def.Id == "Escape")
                    p.Keys[def.Id] = MakeHybridKey("jade", "jade", "normal");
                else if (def.Zone == "func" || def.Zone == "nav")
                    p.Keys[def.Id] = MakeHybridKey("red", "red", "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", def.Role == "enter" ? "enter" : (def.Role == "big" ? "big" : "normal"));
                else if (def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("silver", "silver", "normal");
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("mahjong", "raindrop", "mod");
            }
            return p;
        }

        // ------------ 3. 混搭 · 电竞战神 FPS (Gaming Pro, Free)
        private static PresetConfig CreateMixGamingFps()
        {
            // All keys not picked out below keep the red defaults. The sets that follow single out
            // individual key Ids ahead of any role or zone rule.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-gaming",
                Name = "混搭 · FPS 电竞战神",
                Author = "哒哒键音 精选混搭",
                Description = "WASD 极速银轴、1-6/QERF 技能键翡翠强脆扭簧、空格/Shift/Ctrl 沉稳黑轴、其余键静音红轴不吵开黑",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:red/normal_down_1.wav",
                    DefaultUpSound = "builtin:red/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            // Movement keys are matched by Id with a case-insensitive set. They get silver clips
            // at +1 dB down gain.
            var wasd = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "KeyW", "KeyA", "KeyS", "KeyD" };
            // Skill keys, the letter Ids and Digit1 to Digit6, are tested right after WASD. A
            // digit key therefore takes jade even though the number zone might match a later
            // branch.
            var skills = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "KeyQ", "KeyE", "KeyR", "KeyF", "Digit1", "Digit2", "Digit3", "Digit4", "Digit5", "Digit6" };

            foreach (var def in KeyCatalog.AllKeys)
            {
                if (wasd.Contains(def.Id))
                    p.Keys[def.Id] = MakeHybridKey("silver", "silver", "normal", downGain: 1.0f);
                else if (skills.Contains(def.Id))
                    p.Keys[def.Id] = MakeHybridKey("jade", "jade", "normal");
                else if (def.Id == "Escape" || def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("blue", "blue", def.Role == "enter" ? "enter" : "normal");
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("black", "silver", "space", downGain: 1.0f);
                else if (def.Role == "big" || def.Id == "ControlLeft" || def.Id == "ControlRight" || def.Id == "AltLeft")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", def.Role == "big" ? "big" : "mod");
                else if (def.Zone == "nav")
                    p.Keys[def.Id] = MakeHybridKey("silver", "silver", "normal");
                else if (def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("blue", "blue", "normal");
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("red", "red", "mod");
            }
            return p;
        }

        // ------------ 4. 混搭 · 程序员极客工坊 (Coder Studio, Free)
        private static PresetConfig CreateMixCoderStudio()
        {
            // Alpha keys keep the topre defaults for both phases. The symbol set below groups
            // punctuation keys by Id so they share the number-row sound.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-coder",
                Name = "混搭 · 程序员极客工坊",
                Author = "哒哒键音 精选混搭",
                Description = "字母区静电容 HHKB 噗噗音，数字与符号键茶轴微段落反馈，回车/退格圣熊猫确认，方向键清脆青轴，Esc 打字机",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:topre/normal_down_1.wav",
                    DefaultUpSound = "builtin:topre/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            var symKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "BracketLeft", "BracketRight", "Backslash", "Semicolon", "Quote", "Comma", "Period", "Slash" };
            foreach (var def in KeyCatalog.AllKeys)
            {
                // Escape is tested first so that it gets typewriter clips whatever its zone.
                // Backspace is tested before the big-role branch and uses holypanda "big" clip
                // names with +0.5 dB, matching Enter's gain.
                if (def.Id == "Escape")
                    p.Keys[def.Id] = MakeHybridKey("typewriter", "typewriter", "normal");
                else if (def.Role == "enter" || def.Id == "Backspace")
                    p.Keys[def.Id] = MakeHybridKey("holypanda", "holypanda", def.Role == "enter" ? "enter" : "big", downGain: 0.5f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("topre", "topre", "space", downGain: 1.0f);
                else if (def.Zone == "number" || symKeys.Contains(def.Id))
                    p.Keys[def.Id] = MakeHybridKey("brown", "brown", "normal");
                else if (def.Zone == "nav")
                    p.Keys[def.Id] = MakeHybridKey("blue", "blue", "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", def.Role == "big" ? "big" : "normal");
                else if (def.Zone == "func" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("silver", "silver", "normal");
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("topre", "topre", "big");
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("brown", "topre", "mod");
            }
            return p;
        }

        // ------------ 5. 混搭 · 赛博功德打字机 (Zen Typewriter, Free)
        private static PresetConfig CreateMixZenTypewriter()
        {
            // Alpha keys press with muyu and release with raindrop through Global. Overrides cover
            // the enter, space and big roles, then the modifier, function, numpad, navigation and
            // media zones.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-zen",
                Name = "混搭 · 赛博功德打字机",
                Author = "哒哒键音 精选混搭",
                Description = "字母区木鱼按下+雨滴清脆抬起（敲字功德+1），大空格浑厚禅意木鱼，回车黄铜叮当铃，小键盘麻将音",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:muyu/normal_down_1.wav",
                    DefaultUpSound = "builtin:raindrop/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("typewriter", "typewriter", "enter", downGain: 0.5f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("muyu", "muyu", "space", downPitch: -2f, downGain: 1.0f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("muyu", "mahjong", "big");
                else if (def.Zone == "modifier" || def.Zone == "func")
                    p.Keys[def.Id] = MakeHybridKey("brown", "brown", def.Zone == "modifier" ? "mod" : "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("mahjong", "mahjong", def.Role == "big" ? "big" : "normal");
                else if (def.Zone == "nav" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("raindrop", "raindrop", "normal");
            }
            return p;
        }

        // ------------ 6. 混搭 · 江南青瓷竹韵 (Porcelain Bamboo, Free)
        private static PresetConfig CreateMixPorcelainBamboo()
        {
            // Alpha keys press with ceramic and release with raindrop. Escape is grouped with the
            // navigation and media zones on bamboo clips because it is tested before the
            // modifier/function branch.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-porcelain",
                Name = "混搭 · 江南青瓷竹韵",
                Author = "哒哒键音 精选混搭",
                Description = "字母区青瓷按下+雨滴清透抬起，空格与大键翠竹空鸣，回车卡林巴双音尾韵，功能区温和茶轴",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:ceramic/normal_down_1.wav",
                    DefaultUpSound = "builtin:raindrop/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("kalimba", "kalimba", "enter", downGain: 0.5f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("bamboo", "bamboo", "space", downGain: 1.0f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("bamboo", "raindrop", "big", downGain: 0.5f);
                else if (def.Id == "Escape" || def.Zone == "nav" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("bamboo", "bamboo", "normal");
                else if (def.Zone == "modifier" || def.Zone == "func")
                    p.Keys[def.Id] = MakeHybridKey("brown", "raindrop", def.Zone == "modifier" ? "mod" : "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("ceramic", "ceramic", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        // ------------ 7. 混搭 · 复古街机博物馆 (Retro 8-Bit Arcade, Free)
        private static PresetConfig CreateMixRetro8Bit()
        {
            // Alpha keys press with chiptune and release with silver. Escape is caught first and
            // gets typewriter clips.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-retro8bit",
                Name = "混搭 · 复古街机博物馆",
                Author = "哒哒键音 精选混搭",
                Description = "字母区 8-Bit 像素音按下+银轴利落抬起，空格/大键屈蹲弹簧，回车经典金币音效，Esc 打字机",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:chiptune/normal_down_1.wav",
                    DefaultUpSound = "builtin:silver/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Id == "Escape")
                    p.Keys[def.Id] = MakeHybridKey("typewriter", "typewriter", "normal");
                else if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("chiptune", "chiptune", "enter", downGain: 0.5f);
                else if (def.Role == "space" || def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("buckling", "silver", def.Role == "space" ? "space" : "big", downGain: 0.5f);
                else if (def.Zone == "func" || def.Zone == "number")
                    p.Keys[def.Id] = MakeHybridKey("blue", "blue", "normal");
                else if (def.Zone == "nav" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("chiptune", "chiptune", "normal");
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("silver", "silver", "mod");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("silver", "silver", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        // ------------ 8. 混搭 · 深夜八音盒静音舱 (Night Lullaby, Free)
        private static PresetConfig CreateMixLullaby()
        {
            // Every key here releases with silent clips. The Global default up is silent, and each
            // branch below also uses silent as its up pack.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-lullaby",
                Name = "混搭 · 深夜八音盒静音舱",
                Author = "哒哒键音 精选混搭",
                Description = "字母与大键全套静音冰晶软弹（零扰民），回车/Esc/媒体键点缀温柔卡林巴八音，导航键红轴",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:silent/normal_down_1.wav",
                    DefaultUpSound = "builtin:silent/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("kalimba", "silent", "enter");
                else if (def.Id == "Escape" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("kalimba", "silent", "normal");
                else if (def.Role == "space" || def.Role == "big" || def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("silent", "silent", def.Role == "space" || def.Role == "big" ? def.Role : "mod");
                else if (def.Zone == "nav" || def.Zone == "func" || def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("red", "silent", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        // ------------ 9. 混搭 · 1986 机械重工 (Vintage IBM, Free)
        private static PresetConfig CreateMixVintageIbm()
        {
            // Modifiers and the number row share ceramic clips. The ternary gives modifiers "mod"
            // clip names and number keys "normal".
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-vintage-ibm",
                Name = "混搭 · 1986 机械重工",
                Author = "哒哒键音 精选混搭",
                Description = "字母区 IBM 屈蹲弹簧按下+圣熊猫饱满抬起，空格/大键重压黑轴，回车打字机黄铜铃，修饰区青瓷",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:buckling/normal_down_1.wav",
                    DefaultUpSound = "builtin:holypanda/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("typewriter", "typewriter", "enter", downGain: 0.5f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("black", "buckling", "space", downGain: 1.0f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", "big", downGain: 0.5f);
                else if (def.Zone == "modifier" || def.Zone == "number")
                    p.Keys[def.Id] = MakeHybridKey("ceramic", "ceramic", def.Zone == "modifier" ? "mod" : "normal");
                else if (def.Zone == "func" || def.Zone == "nav" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("brown", "brown", "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("black", "black", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        // ------------ 10. 混搭 · 客制化线性殿堂 (Linear Hall, Free)
        private static PresetConfig CreateMixLinearHall()
        {
            // Space uses oil_king for both phases at +1 dB down. Enter presses with cream and
            // releases with tangerine. Keys that match no branch use the milk_yellow and tangerine
            // defaults.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-linear-hall",
                Name = "混搭 · 客制化线性殿堂",
                Author = "哒哒键音 精选混搭",
                Description = "字母区奶黄轴按下+金橘轴清脆抬起，大空格黑金油王深沉低炮，大键冰淇淋全POM，功能区磁玉轴极净触发",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:milk_yellow/normal_down_1.wav",
                    DefaultUpSound = "builtin:tangerine/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("oil_king", "oil_king", "space", downGain: 1.0f);
                else if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("cream", "tangerine", "enter", downGain: 0.5f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("cream", "milk_yellow", "big");
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = MakeHybridKey("alpaca", "alpaca", "mod");
                else if (def.Zone == "func" || def.Zone == "media4" || def.Id == "Escape")
                    p.Keys[def.Id] = MakeHybridKey("magnetic", "magnetic", "normal");
                else if (def.Zone == "nav" || def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("ivory", "ivory", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        // ------------ 11. 混搭 · 段落收藏馆 (Tactile Vault, Free)
        private static PresetConfig CreateMixTactileVault()
        {
            // Enter and Escape share box_navy at +0.5 dB down. The ternary keeps enter clip names
            // for Enter and normal clip names for Escape.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-tactile-vault",
                Name = "混搭 · 段落收藏馆",
                Author = "哒哒键音 精选混搭",
                Description = "字母区 U4T 奶茶提前大段落+紫罗兰 V2 水晶回弹，大键圣熊猫饱满弹性，回车与 Esc 重磅厚海蓝，导航区复古琥珀 Alps",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:boba_u4t/normal_down_1.wav",
                    DefaultUpSound = "builtin:zealios/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "enter" || def.Id == "Escape")
                    p.Keys[def.Id] = MakeHybridKey("box_navy", "box_navy", def.Role == "enter" ? "enter" : "normal", downGain: 0.5f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("holypanda", "boba_u4t", "space", downGain: 1.0f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("holypanda", "holypanda", "big");
                else if (def.Zone == "nav" || def.Zone == "media4")
                    p.Keys[def.Id] = MakeHybridKey("amber_alps", "amber_alps", "normal");
                else if (def.Zone == "modifier" || def.Zone == "func")
                    p.Keys[def.Id] = MakeHybridKey("kiwi", "kiwi", def.Zone == "modifier" ? "mod" : "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("box_white", "box_white", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        // ------------ 12. 混搭 · 实木沙铃解压舱 (Wood & Sand, Free)
        private static PresetConfig CreateMixAsmrWood()
        {
            // Alpha keys press with rosewood and release with rainstick. Escape is tested last
            // among the named groups, after modifier/function, so it gets rainstick only if its
            // zone matched neither earlier branch.
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = "builtin-mix-asmr-wood",
                Name = "混搭 · 实木沙铃解压舱",
                Author = "哒哒键音 精选混搭",
                Description = "字母区花梨木实木温润按下+雨棍沙铃细沙抬起，空格翠竹空鸣，回车指尖小铜锣余韵，功能区水蜜桃静音软弹",
                IsBuiltIn = true,
                Category = "hybrid",
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:rosewood/normal_down_1.wav",
                    DefaultUpSound = "builtin:rainstick/normal_up_1.wav",
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };
            foreach (var def in KeyCatalog.AllKeys)
            {
                if (def.Role == "enter")
                    p.Keys[def.Id] = MakeHybridKey("gong", "gong", "enter", downGain: 0.5f);
                else if (def.Role == "space")
                    p.Keys[def.Id] = MakeHybridKey("bamboo", "bamboo", "space", downGain: 1.0f);
                else if (def.Role == "big")
                    p.Keys[def.Id] = MakeHybridKey("rosewood", "bamboo", "big");
                else if (def.Zone == "modifier" || def.Zone == "func")
                    p.Keys[def.Id] = MakeHybridKey("peach_silent", "peach_silent", def.Zone == "modifier" ? "mod" : "normal");
                else if (def.Zone == "nav" || def.Zone == "media4" || def.Id == "Escape")
                    p.Keys[def.Id] = MakeHybridKey("rainstick", "rainstick", "normal");
                else if (def.Zone == "numpad")
                    p.Keys[def.Id] = MakeHybridKey("matcha", "matcha", def.Role == "big" ? "big" : "normal");
            }
            return p;
        }

        /// <summary>
        /// Stores by Id, so a second template with the same Id silently replaces the first.
        /// </summary>
        private void AddTemplate(PresetConfig preset) => _builtInTemplates[preset.Id] = preset;

        /// <summary>
        /// Builds a single-pack template. For pack "red", Global plays
        /// builtin:red/normal_down_1.wav and builtin:red/normal_up_1.wav. Space keys get
        /// space_down/space_up with +1 dB down, enter and big keys get their own clips with +0.5 dB
        /// down, and modifier-zone keys get mod clips at 0 dB. Every other key has no override and
        /// uses the Global defaults.
        /// </summary>
        private static PresetConfig CreateBuiltInPack(string id, string name, string desc, string pack, string category)
        {
            PresetConfig p = new PresetConfig
            {
                SchemaVersion = 1,
                Id = id,
                Name = name,
                Author = "哒哒键音 官方",
                Description = desc,
                IsBuiltIn = true,
                Category = category,
                Global = new GlobalSoundConfig
                {
                    DefaultDownSound = "builtin:" + pack + "/normal_down_1.wav",
                    DefaultUpSound = "builtin:" + pack + "/normal_up_1.wav",
                    PitchKey = 0f,
                    GainDb = 0f,
                    EnableKeyUp = true,
                    Humanize = true,
                    StereoSpread = true
                }
            };

            // 内置方案为了细节优化，不需要预填充全 108 键，仅预填充可被识别的特色键 KeyOverride
            foreach (KeyDefinition def in KeyCatalog.AllKeys)
            {
                // Role tests run before the modifier zone test. A key whose role is big or space
                // keeps that clip set even if its zone is "modifier".
                if (def.Role == "space")
                    p.Keys[def.Id] = new KeySoundOverride
                    {
                        Down = new PhaseSoundConfig { Sound = "builtin:" + pack + "/space_down.wav", PitchKey = 0f, GainDb = 1.0f },
                        Up = new PhaseSoundConfig { Sound = "builtin:" + pack + "/space_up.wav", PitchKey = 0f, GainDb = 0f }
                    };
                else if (def.Role == "enter")
                    p.Keys[def.Id] = new KeySoundOverride
                    {
                        Down = new PhaseSoundConfig { Sound = "builtin:" + pack + "/enter_down.wav", PitchKey = 0f, GainDb = 0.5f },
                        Up = new PhaseSoundConfig { Sound = "builtin:" + pack + "/enter_up.wav", PitchKey = 0f, GainDb = 0f }
                    };
                else if (def.Role == "big")
                    p.Keys[def.Id] = new KeySoundOverride
                    {
                        Down = new PhaseSoundConfig { Sound = "builtin:" + pack + "/big_down.wav", PitchKey = 0f, GainDb = 0.5f },
                        Up = new PhaseSoundConfig { Sound = "builtin:" + pack + "/big_up.wav", PitchKey = 0f, GainDb = 0f }
                    };
                else if (def.Zone == "modifier")
                    p.Keys[def.Id] = new KeySoundOverride
                    {
                        Down = new PhaseSoundConfig { Sound = "builtin:" + pack + "/mod_down.wav", PitchKey = 0f, GainDb = 0f },
                        Up = new PhaseSoundConfig { Sound = "builtin:" + pack + "/mod_up.wav", PitchKey = 0f, GainDb = 0f }
                    };
            }
            return p;
        }

        /// <summary>
        /// Rebuilds the live map: one entry per template first, then every custom folder that
        /// parses.
        /// </summary>
        private void LoadAllPresets()
        {
            _presets.Clear();
            foreach (var kv in _builtInTemplates)
            {
                // Each live built-in entry is the result of Clone(null, null, true) on its
                // template. ResetBuiltInPreset later rebuilds an entry from the template with the
                // same call.
                _presets[kv.Key] = kv.Value.Clone(null, null, true);
            }

            if (Directory.Exists(PresetsRootDir))
            {
                // The folder name is never compared with the Id inside preset.json; the JSON Id
                // alone decides the map key. If two folders carry the same Id, the one enumerated
                // later replaces the earlier.
                foreach (string dir in Directory.GetDirectories(PresetsRootDir))
                {
                    string cfgPath = Path.Combine(dir, "preset.json");
                    if (!File.Exists(cfgPath)) continue;
                    PresetConfig cfg = TryLoadPresetFile(cfgPath);
                    // Unreadable or malformed files, and files with a blank Id, are skipped
                    // without an error, so one bad folder does not stop the rest from loading.
                    if (cfg == null || string.IsNullOrWhiteSpace(cfg.Id)) continue;
                    // A stored file whose Id is a template Id is ignored, so the live built-in
                    // entry always comes from code.
                    if (_builtInTemplates.ContainsKey(cfg.Id)) continue;
                    // Forced to false so a preset.json that claims IsBuiltIn cannot become
                    // read-only or be hidden from DeletePreset.
                    cfg.IsBuiltIn = false;
                    _presets[cfg.Id] = cfg;
                }
            }
        }

        /// <summary>
        /// Returns null on any read or parse failure. A parsed preset always leaves with a non-null
        /// Global and a case-insensitive Keys map.
        /// </summary>
        private static PresetConfig TryLoadPresetFile(string path)
        {
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                PresetConfig c = JsonConvert.DeserializeObject<PresetConfig>(json);
                if (c == null) return null;
                if (c.Global == null) c.Global = new GlobalSoundConfig();
                // The Keys map is rebuilt with the case-insensitive comparer because
                // deserialization gives an ordinary dictionary. Without this, lookups such as
                // "keya" against "KeyA" would miss. Duplicate keys that differ only in case would
                // make this constructor throw, which the catch turns into null.
                c.Keys = new Dictionary<string, KeySoundOverride>(c.Keys ?? new Dictionary<string, KeySoundOverride>(), StringComparer.OrdinalIgnoreCase);
                return c;
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------ 查询
        /// <summary>供前端方案卡片渲染：带入每个方案的音色预览（默认按下音色，附触发键）。</summary>
        public IReadOnlyList<PresetSummary> ListSummaries()
        {
            // Card order: built-ins before customs (OrderByDescending on a bool puts true first).
            // Built-ins then sort by BuiltInOrder rank, and all customs share rank 999. Ties are
            // broken by name, ignoring case, under the current culture. Customs always report
            // Category "custom", whatever their JSON says.
            return _presets.Values
                .OrderByDescending(p => p.IsBuiltIn)
                .ThenBy(p => p.IsBuiltIn ? BuiltInOrder(p.Id) : 999)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new PresetSummary(
                    p.Id, p.Name, p.Author, p.Description, p.IsBuiltIn,
                    p.IsBuiltIn ? p.Category : "custom", p.Keys.Count,
                    ExtractPreviewPacks(p),
                    ExtractTesterKeys(p),
                    ExtractRequiredBuiltInPacks(p),
                    ExtractZoneSpecs(p)))
                .ToList();
        }

        /// <summary>
        /// 把全键盘切成 4 个功能区（字母区 / 大键区 / 功能/数字 / 导航/小键盘），
        /// 把每个区独立的 Down 与 Up 出声组合分别统计出来，让预览卡片直观显示
        /// "字母区用麻将打 + 抬键雨滴 ｜ 大键区用黑轴 + 抬键黑轴 ｜ ..." 这种混搭细节。
        /// </summary>
        private static IReadOnlyList<PresetZoneSpec> ExtractZoneSpecs(PresetConfig preset)
        {
            (string label, Func<KeyDefinition, bool> match)[] zones = new[]
            {
                ("字母区",   new Func<KeyDefinition, bool>(k => k.Zone == "alpha")),
                ("大键区",   new Func<KeyDefinition, bool>(k => k.Zone == "big")),
                ("功能/数",  new Func<KeyDefinition, bool>(k => k.Zone == "func" || k.Zone == "number" || k.Zone == "modifier")),
                ("导航/小",  new Func<KeyDefinition, bool>(k => k.Zone == "nav" || k.Zone == "numpad" || k.Zone == "media4"))
            };
            // For each of the four zone groups, counts how often each (down pack, up pack) pair
            // occurs among its keys. The three most common pairs are kept, so a group with no keys
            // yields an empty combo list.
            var outList = new List<PresetZoneSpec>(zones.Length);
            foreach (var (label, match) in zones)
            {
                Dictionary<string, (string D, string U, int W)> freq =
                    new Dictionary<string, (string D, string U, int W)>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyDefinition def in KeyCatalog.AllKeys)
                {
                    if (!match(def)) continue;
                    KeySoundOverride ov;
                    preset.Keys.TryGetValue(def.Id, out ov);
                    // Keys whose override is fully muted are left out of the count. A key with no
                    // override, or with an unmuted override, still counts.
                    if (ov?.Muted == true) continue;   // 静音键不计入区卡片
                    string dPack = ExtractPackId(!string.IsNullOrWhiteSpace(ov?.Down.Sound) ? ov.Down.Sound : preset.Global.DefaultDownSound);
                    // The up reference is null when key-up is off globally or this key's up phase
                    // is muted; otherwise it is the override's up clip or the Global default up. A
                    // null or blank up reference then reuses the down pack, so such keys count as
                    // "X|X".
                    string uRef = preset.Global.EnableKeyUp && ov?.Up.Muted != true
                        ? (!string.IsNullOrWhiteSpace(ov?.Up.Sound) ? ov.Up.Sound : preset.Global.DefaultUpSound)
                        : null;
                    string uPack = string.IsNullOrWhiteSpace(uRef) ? dPack : ExtractPackId(uRef);
                    // Pairs are keyed as "down|up". For example, ten alpha keys on mahjong down
                    // and raindrop up become one entry "mahjong|raindrop" with weight 10.
                    string key = dPack + "|" + uPack;
                    if (freq.TryGetValue(key, out var existing))
                    {
                        freq[key] = (existing.D, existing.U, existing.W + 1);
                    }
                    else
                    {
                        freq[key] = (dPack, uPack, 1);
                    }
                }
                // 取出现频次最高的 Top-3 组合，避免 12 个混搭预设的卡片过长
                var topCombos = freq.Values
                    .OrderByDescending(v => v.W)
                    .Take(3)
                    .Select(v => new PresetZoneCombo(v.D, v.U))
                    .ToList();
                outList.Add(new PresetZoneSpec(label, topCombos));
            }
            return outList;
        }

        /// <summary>列出方案引用到的全部内置音色包（按首次出现顺序去重）。</summary>
        public static IReadOnlyList<string> ExtractRequiredBuiltInPacks(PresetConfig preset)
        {
            // Lists built-in pack names in first-seen order: Global down, Global up, then each
            // override's down and up. Muted overrides are included, because this reports what a
            // preset references rather than what it plays.
            var packs = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectBuiltInPack(preset.Global.DefaultDownSound, seen, packs);
            CollectBuiltInPack(preset.Global.DefaultUpSound, seen, packs);
            foreach (KeySoundOverride ov in preset.Keys.Values)
            {
                CollectBuiltInPack(ov.Down.Sound, seen, packs);
                CollectBuiltInPack(ov.Up.Sound, seen, packs);
            }
            return packs;
        }

        /// <summary>
        /// Turns a sound reference into a pack id. Examples: "builtin:mahjong/normal_down_1.wav"
        /// gives "mahjong", "switch:abc/sounds/x.wav" gives "abc", a null or blank reference gives
        /// "brown", and anything else, such as "sounds/clip.wav", gives "custom".
        /// </summary>
        private static string ExtractPackId(string soundRef)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return "brown";
            if (soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
            {
                int builtinSlash = soundRef.IndexOf('/');
                // 8 is the length of "builtin:". Requiring the slash beyond it rejects an empty
                // pack name such as "builtin:/x.wav". Built-in pack ids are lowercased; switch ids
                // keep their case.
                if (builtinSlash > 8) return soundRef.Substring(8, builtinSlash - 8).ToLowerInvariant();
            }
            if (soundRef.StartsWith("switch:", StringComparison.OrdinalIgnoreCase))
            {
                int switchSlash = soundRef.IndexOf('/');
                // 7 is the length of "switch:". A builtin reference with no slash also reaches
                // here, fails this test and ends as "custom".
                if (switchSlash > 7) return soundRef.Substring(7, switchSlash - 7);
            }
            return "custom";
        }

        /// <summary>
        /// Reports the effective down and up pack for each tester key, in TesterKeyIds order.
        /// Unlike the zone cards, a fully muted override is not skipped here.
        /// </summary>
        private static IReadOnlyList<PresetTesterKey> ExtractTesterKeys(PresetConfig preset)
        {
            var outList = new List<PresetTesterKey>(TesterKeyIds.Length);
            foreach (string keyId in TesterKeyIds)
            {
                KeySoundOverride ov;
                preset.Keys.TryGetValue(keyId, out ov);
                string dPack = ExtractPackId(!string.IsNullOrWhiteSpace(ov?.Down.Sound) ? ov.Down.Sound : preset.Global.DefaultDownSound);
                // Same fallback as the zone cards: with key-up off or this key's up muted, the up
                // pack repeats the down pack.
                string uRef = preset.Global.EnableKeyUp && ov?.Up.Muted != true
                    ? (!string.IsNullOrWhiteSpace(ov?.Up.Sound) ? ov.Up.Sound : preset.Global.DefaultUpSound)
                    : null;
                string uPack = string.IsNullOrWhiteSpace(uRef) ? dPack : ExtractPackId(uRef);
                outList.Add(new PresetTesterKey(keyId, dPack, uPack));
            }
            return outList;
        }

        /// <summary>ZIP 包角色判定。预设包必须含 preset.json；随行轴体包必须含 switch.json；都不含则为 Unknown。</summary>
        public static ZipPackageKind DetectZipPackageKind(string zipPath)
        {
            // A missing file, an unreadable archive or any exception gives Unknown.
            if (!File.Exists(zipPath)) return ZipPackageKind.Unknown;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    // Matches preset.json either at the archive root or as the file name of an
                    // entry at any depth. A package holding both files is classed as Preset,
                    // because that test runs first.
                    bool anyPreset = zip.Entries.Any(e =>
                        e.FullName.Equals("preset.json", StringComparison.OrdinalIgnoreCase)
                        || e.Name.Equals("preset.json", StringComparison.OrdinalIgnoreCase));
                    if (anyPreset) return ZipPackageKind.Preset;
                    bool anySw = zip.Entries.Any(e =>
                        e.FullName.Equals("switch.json", StringComparison.OrdinalIgnoreCase)
                        || e.Name.Equals("switch.json", StringComparison.OrdinalIgnoreCase));
                    if (anySw) return ZipPackageKind.Switch;
                }
            }
            catch { }
            return ZipPackageKind.Unknown;
        }

        // ------------------------------------------------------------------ 预设整包 ZIP 导出 / 导入
        /// <summary>
        /// 把整个预设目录（含引用的自定义 WAV）打包成单个可分发的 .zip。
        /// ZIP 根目录即预设文件夹内容：preset.json + sounds/*.wav（相对路径）。
        /// 自定义 WAV 只复制"被方案引用且存在于预设 sounds 目录"的文件。
        /// </summary>
        public PresetExportResult ExportPresetToZip(string presetId, string zipOutputPath, SwitchLibraryService switchLibrary = null)
        {
            // Exports the stored preset from its own folder. GetPreset falls back to a default
            // built-in when the Id is unknown, so an unknown Id exports that fallback rather than
            // failing.
            PresetConfig preset = GetPreset(presetId);
            return ExportPresetToZip(preset, GetPresetDir(preset.Id), zipOutputPath, switchLibrary);
        }

        /// <summary>
        /// 导出"当前方案的工作副本"——预览时临时调整的音量/试听也会一并打包，
        /// 而不是上次保存的版本。
        /// </summary>
        public PresetExportResult ExportPresetToZip(PresetConfig preset, string srcDir, string zipOutputPath, SwitchLibraryService switchLibrary = null)
        {
            // Every reference rewrite below is applied to the result of preset.Clone(), never to
            // the preset passed in. That is how the exported file can differ from the working
            // copy.
            PresetConfig clone = preset.Clone();

            // 第一遍：根据方案引用收集每套外部轴体内"被使用的具体音变体"，按轴体 ID 分桶。
            // 这样分享"只改橡胶垫IV"的方案时，不会把整套写了 18 条键语音的 switch 全部塞进 ZIP。
            var extraRefsBySwitch = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // First pass: groups every full "switch:" reference by switch id. Each switch is then
            // prepared with only the references the preset uses.
            RecordSwitchRef(clone.Global.DefaultDownSound, extraRefsBySwitch);
            RecordSwitchRef(clone.Global.DefaultUpSound, extraRefsBySwitch);
            foreach (KeySoundOverride ov in clone.Keys.Values)
            {
                RecordSwitchRef(ov.Down.Sound, extraRefsBySwitch);
                RecordSwitchRef(ov.Up.Sound, extraRefsBySwitch);
            }
            var bundledSwitches = new Dictionary<string, PreparedSwitchArchive>(StringComparer.OrdinalIgnoreCase);
            var bundledNames = new List<string>();
            // Without a switch library nothing is bundled. Switch references then go through the
            // byte-reading path below, like any custom clip.
            if (switchLibrary != null)
            {
                foreach (KeyValuePair<string, List<string>> kv in extraRefsBySwitch)
                {
                    SwitchPackConfig sw;
                    // Switches the library does not know are skipped here. Their references also
                    // fall to the byte-reading path.
                    if (!switchLibrary.TryGetSwitch(kv.Key, out sw)) continue;
                    if (sw.IsBuiltIn) continue; // 内置轴体随软件分发，无需打包
                        var prepared = switchLibrary.PrepareSwitchArchive(
                            sw,
                            kv.Value);
                    bundledSwitches[kv.Key] = prepared;
                    bundledNames.Add(sw.Name);
                }
            }

            // Both maps are filled by RewriteSoundRefForExport. hashToArchivePath maps a content
            // hash to the archive path already assigned to it; archiveFiles maps each archive path
            // to the bytes that go into the ZIP.
            var hashToArchivePath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var archiveFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            // The default down is coerced to "" when its clip cannot be read, so it is written as
            // an empty string rather than null. Other references become null in that case.
            clone.Global.DefaultDownSound = RewriteSoundRefForExport(clone.Global.DefaultDownSound, srcDir, hashToArchivePath, archiveFiles, bundledSwitches) ?? "";
            clone.Global.DefaultUpSound = RewriteSoundRefForExport(clone.Global.DefaultUpSound, srcDir, hashToArchivePath, archiveFiles, bundledSwitches);
            foreach (KeySoundOverride ov in clone.Keys.Values)
            {
                ov.Down.Sound = RewriteSoundRefForExport(ov.Down.Sound, srcDir, hashToArchivePath, archiveFiles, bundledSwitches);
                ov.Up.Sound = RewriteSoundRefForExport(ov.Up.Sound, srcDir, hashToArchivePath, archiveFiles, bundledSwitches);
            }

            // ZipFile.Open in Create mode fails when the file already exists, so an earlier export
            // at the same path is deleted first.
            if (File.Exists(zipOutputPath)) File.Delete(zipOutputPath);
            using (ZipArchive zip = ZipFile.Open(zipOutputPath, ZipArchiveMode.Create))
            {
                var cfgEntry = zip.CreateEntry("preset.json", CompressionLevel.Optimal);
                // UTF8Encoding(false) writes preset.json without a byte-order mark.
                using (StreamWriter w = new StreamWriter(cfgEntry.Open(), new UTF8Encoding(false)))
                {
                    w.Write(JsonConvert.SerializeObject(clone, Formatting.Indented));
                }
                // Counts every WAV entry written, both preset-level clips and bundled switch
                // clips. The total is reported in the result.
                int soundCount = 0;
                foreach (KeyValuePair<string, byte[]> kv in archiveFiles)
                {
                    var e = zip.CreateEntry(kv.Key, CompressionLevel.Optimal);
                    using (Stream os = e.Open()) { os.Write(kv.Value, 0, kv.Value.Length); soundCount++; }
                }
                // 收录每套随引用的 WAV 文件及其 switch.json
                foreach (PreparedSwitchArchive bundled in bundledSwitches.Values)
                {
                    // Each bundled switch goes under switches/<safe id>/, with its switch.json and
                    // a sounds folder. The import side reads exactly this layout.
                    string prefix = "switches/" + bundled.SafeSwitchId + "/";
                    // switch.json 极轻；逐个 WAV 直接复制
                    var metaEntry = zip.CreateEntry(prefix + "switch.json", CompressionLevel.Optimal);
                    using (StreamWriter w = new StreamWriter(metaEntry.Open(), new UTF8Encoding(false)))
                    {
                        w.Write(JsonConvert.SerializeObject(bundled.ArchiveConfig, Formatting.Indented));
                    }
                    foreach (KeyValuePair<string, byte[]> soundKv in bundled.WavFilesByName)
                    {
                        var e = zip.CreateEntry(prefix + "sounds/" + soundKv.Key, CompressionLevel.Optimal);
                        using (Stream os = e.Open()) { os.Write(soundKv.Value, 0, soundKv.Value.Length); soundCount++; }
                    }
                }
                return new PresetExportResult(bundledSwitches.Count, bundledNames, soundCount);
            }
        }

        /// <summary>
        /// 从 ZIP 中导入预设（生成新方案 ID 防冲突，自定义语音写入新预设目录）。
        /// </summary>
        public PresetConfig ImportPresetFromZip(string zipPath)
        {
            // Imports with no switch library, so bundled switch audio is copied into the preset's
            // own sounds folder instead of the switch library.
            return ImportPresetFromZipWithSwitches(zipPath, null).Preset;
        }

        /// <summary>
        /// 把预设 ZIP 中隐含的随行 switch 包解出并合并到本地 switch 库。
        /// 已存在的同指纹 switch 直接复用（避免向 switch 库灌垃圾）。
        /// 预设中的 switch: 引用会按重映射替换为本地轴体 ID 与文件名。
        /// 若未传入 switchLibrary（旧版流程），随行轴体音频直接写入预设 sounds 目录。
        /// </summary>
        public PresetImportResult ImportPresetFromZipWithSwitches(string zipPath, SwitchLibraryService switchLibrary)
        {
            if (!File.Exists(zipPath)) throw new FileNotFoundException("找不到指定的预设压缩包。", zipPath);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // Takes the first preset.json found, at the root or at any depth. Its folder then
                // becomes the root that all other entries are read relative to.
                ZipArchiveEntry cfgEntry = zip.Entries.FirstOrDefault(e =>
                    e.FullName.Equals("preset.json", StringComparison.OrdinalIgnoreCase)
                    || e.Name.Equals("preset.json", StringComparison.OrdinalIgnoreCase));
                if (cfgEntry == null) throw new InvalidDataException("压缩包内未找到 preset.json 配置文件。");

                // 先统一找到嵌套根路径（处理 ZIP 内仍包裹了一层结果目录的情况）
                string stripPrefix = "";
                // Example: an entry "MyPack/preset.json" gives the strip prefix "MyPack/". Entries
                // outside that folder are ignored, and "MyPack/sounds/a.wav" becomes
                // "sounds/a.wav".
                int slash = cfgEntry.FullName.LastIndexOf('/');
                if (slash >= 0) stripPrefix = cfgEntry.FullName.Substring(0, slash + 1);

                PresetConfig imported;
                using (StreamReader r = new StreamReader(cfgEntry.Open(), Encoding.UTF8))
                {
                    imported = JsonConvert.DeserializeObject<PresetConfig>(r.ReadToEnd())
                        ?? throw new InvalidDataException("preset.json 解析失败。");
                }
                // The imported Id is always new: "imported-", a 14-digit local timestamp, "-" and
                // the first six hex characters of a GUID. Importing the same package twice
                // therefore gives two separate presets.
                string newId = string.Format("imported-{0:yyyyMMddHHmmss}-{1}",
                    DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 6));
                imported.Id = newId;
                imported.IsBuiltIn = false;
                imported.Category = "custom";
                if (imported.Global == null) imported.Global = new GlobalSoundConfig();
                imported.Keys = new Dictionary<string, KeySoundOverride>(imported.Keys ?? new Dictionary<string, KeySoundOverride>(), StringComparer.OrdinalIgnoreCase);
                // A package with a blank name takes the ZIP's file name without extension.
                if (string.IsNullOrWhiteSpace(imported.Name))
                    imported.Name = Path.GetFileNameWithoutExtension(zipPath);

                // The new preset folder and its sounds subfolder exist before any entry is read.
                // Size or path errors thrown later leave whatever was already written.
                string presetDir = GetPresetDir(newId);
                string dstSounds = Path.Combine(presetDir, "sounds");
                Directory.CreateDirectory(dstSounds);

                // 先把 ZIP 里隐含的外部随行 switch 收集成暂存（id -> (config, sounds))
                var pendingSwitches = new Dictionary<string, SwitchPackConfig>(StringComparer.OrdinalIgnoreCase);
                var pendingSwitchSounds = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);
                long totalWavBytes = 0;

                // Limits in bytes: 33,554,432 per WAV, 2,097,152 per switch.json, and 134,217,728
                // for all WAVs together. These are checked against each entry's declared
                // uncompressed Length before the entry is read.
                const long MaxWavBytes = 32L * 1024L * 1024L;     // 32MB 单文件上限
                const long MaxJsonBytes = 2L * 1024L * 1024L;      // 2MB 配置上限
                const long MaxPackageBytes = 128L * 1024L * 1024L; // 128MB 压缩包解压总量上限

                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Folder entries have an empty Name and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    if (!entry.FullName.StartsWith(stripPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = entry.FullName.Substring(stripPrefix.Length).Replace('\\', '/');
                    // Any relative path containing ".." or an absolute path aborts the whole
                    // import. A second check on the resolved target path follows for preset WAVs.
                    if (rel.Contains("..") || Path.IsPathRooted(rel))
                        throw new InvalidDataException("压缩包包含非法路径: " + entry.FullName);

                    if (rel.StartsWith("switches/", StringComparison.OrdinalIgnoreCase))
                    {
                        string inner = rel.Substring("switches/".Length);
                        int slash2 = inner.IndexOf('/');
                        // A switch entry needs a non-empty id and something after it.
                        // "switches/abc/" or "switches//x.wav" is skipped.
                        if (slash2 <= 0 || slash2 >= inner.Length - 1) continue;
                        string swId = inner.Substring(0, slash2);
                        string swRel = inner.Substring(slash2 + 1);
                        // The switch.json in each switch folder is parsed into the pending list. A
                        // blank Id inside it takes the folder name. Switch folders without a
                        // switch.json never enter pendingSwitches, so their WAVs are read but
                        // never used.
                        if (swRel.Equals("switch.json", StringComparison.OrdinalIgnoreCase))
                        {
                            if (entry.Length > MaxJsonBytes) throw new InvalidDataException("随行轴体配置过大: " + entry.FullName);
                            using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
                            {
                                SwitchPackConfig sw = JsonConvert.DeserializeObject<SwitchPackConfig>(sr.ReadToEnd());
                                if (sw != null)
                                {
                                    if (string.IsNullOrWhiteSpace(sw.Id)) sw.Id = swId;
                                    pendingSwitches[swId] = sw;
                                }
                            }
                        }
                        else if (swRel.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        {
                            // Switch WAVs and preset WAVs share one running total. For example,
                            // four 40 MB clips pass the per-file check, but the fourth takes the
                            // total to 160 MB and aborts the import.
                            if (entry.Length > MaxWavBytes) throw new InvalidDataException("随行轴体音频过大: " + entry.Name);
                            totalWavBytes += entry.Length;
                            if (totalWavBytes > MaxPackageBytes) throw new InvalidDataException("压缩包解压总大小超过 128MB 限制。");
                            using (MemoryStream pms = new MemoryStream())
                            {
                                using (Stream es = entry.Open()) { es.CopyTo(pms); }
                                byte[] swBytes = pms.ToArray();
                                // The bytes go through WavLoader.LoadFromBytes and the result is
                                // discarded. It serves as a format check before the bytes are
                                // kept.
                                WavLoader.LoadFromBytes(swBytes);
                                Dictionary<string, byte[]> sounds;
                                if (!pendingSwitchSounds.TryGetValue(swId, out sounds))
                                {
                                    sounds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                                    pendingSwitchSounds[swId] = sounds;
                                }
                                // Only the bare file name is kept. Two entries with the same name
                                // in different subfolders of one switch overwrite each other here.
                                string bare = Path.GetFileName(swRel);
                                if (!string.IsNullOrWhiteSpace(bare)) sounds[bare] = swBytes;
                            }
                        }
                        // Switch entries are never written into the preset folder at this point;
                        // they are handled after the loop.
                        continue;
                    }

                    // Non-switch WAVs are written at their relative path under the preset folder,
                    // keeping "sounds/x.wav" references valid. Other files in the package,
                    // including the preset.json entry, are not copied; the preset's JSON is
                    // written later by SavePreset.
                    if (rel.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        if (entry.Length > MaxWavBytes) throw new InvalidDataException("音频文件过大: " + entry.Name);
                        totalWavBytes += entry.Length;
                        if (totalWavBytes > MaxPackageBytes) throw new InvalidDataException("预设压缩包解压总大小超过 128MB 限制。");
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (Stream es = entry.Open()) { es.CopyTo(ms); }
                            byte[] bytes = ms.ToArray();
                            WavLoader.LoadFromBytes(bytes);
                            // Resolves the target and requires it to stay under the preset folder,
                            // a second guard after the ".." test.
                            string full = Path.GetFullPath(Path.Combine(presetDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                            if (!full.StartsWith(Path.GetFullPath(presetDir), StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("非法解压目标路径: " + rel);
                            Directory.CreateDirectory(Path.GetDirectoryName(full));
                            File.WriteAllBytes(full, bytes);
                        }
                    }
                }

                // 1) 处理外部 switch 包：优先复用指纹相同的本地 switch，避免向轴体库重复灌垃圾。
                var idRemap = new Dictionary<string, (string LocalId, Dictionary<string, string> FileMap)>(StringComparer.OrdinalIgnoreCase);
                // idRemap maps an id from the package to the local switch id and file-name map.
                // The counters record new switches and reused ones for the result.
                var importedSwitchNames = new List<string>();
                int newSwitchCount = 0, reusedSwitchCount = 0;
                foreach (KeyValuePair<string, SwitchPackConfig> kv in pendingSwitches)
                {
                    string importedId = kv.Key;
                    SwitchPackConfig sw = kv.Value;
                    // A switch.json with no WAVs is still installed, with an empty sound set.
                    Dictionary<string, byte[]> soundsDict = pendingSwitchSounds.TryGetValue(importedId, out var pendingSounds) ? pendingSounds : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

                    if (switchLibrary != null)
                    {
                        // allowReuseExisting lets the library return an existing local switch in place of
                        // a new copy. The result's Switch.Id and FileNameRemap then drive the
                        // reference rewrite.
                        SwitchBundleInstallResult res = switchLibrary.ImportBundledSwitch(sw, soundsDict, allowReuseExisting: true);
                        idRemap[importedId] = (res.Switch.Id, res.FileNameRemap);
                        // The remap is registered under the folder id and also under the Id inside
                        // switch.json when they differ, so references written either way are
                        // rewritten.
                        if (!string.Equals(sw.Id, importedId, StringComparison.OrdinalIgnoreCase))
                            idRemap[sw.Id] = (res.Switch.Id, res.FileNameRemap);
                        if (res.WasReused) reusedSwitchCount++;
                        else { newSwitchCount++; importedSwitchNames.Add(res.Switch.Name); }
                    }
                    else
                    {
                        // 兼容旧逻辑：无 switch 库时直接落到预设目录里
                        foreach (KeyValuePair<string, byte[]> soundKv in soundsDict)
                        {
                            // Without a library, clips land in the preset's sounds folder as
                            // "<switch id>_<clip name>.wav". For example, abc and click.wav give
                            // "abc_click.wav". idRemap stays empty on this path, so switch
                            // references in the preset are left as they were.
                            string dstName = SanitizeFileName(importedId) + "_" + SanitizeFileName(Path.GetFileNameWithoutExtension(soundKv.Key)) + ".wav";
                            File.WriteAllBytes(Path.Combine(dstSounds, dstName), soundKv.Value);
                        }
                    }
                }

                // 2) 把预设里所有 switch: 引用按 idRemap 重写为本地新 ID（仅当存在重映射时）
                if (idRemap.Count > 0)
                {
                    // Rewritten only when at least one switch was installed through the library.
                    // As on export, the default down is kept non-null.
                    imported.Global.DefaultDownSound = RewriteSwitchRef(imported.Global.DefaultDownSound, idRemap) ?? "";
                    imported.Global.DefaultUpSound = RewriteSwitchRef(imported.Global.DefaultUpSound, idRemap);
                    foreach (KeySoundOverride ov in imported.Keys.Values)
                    {
                        ov.Down.Sound = RewriteSwitchRef(ov.Down.Sound, idRemap);
                        ov.Up.Sound = RewriteSwitchRef(ov.Up.Sound, idRemap);
                    }
                }

                // SavePreset puts the imported preset into _presets and writes preset.json. Only
                // after that are its sounds preloaded from the new folder.
                SavePreset(imported);
                // 导入后立即预加载本方案引用的音色。
                _soundLibrary.PreloadPreset(imported, presetDir);
                return new PresetImportResult(imported, newSwitchCount, reusedSwitchCount, importedSwitchNames);
            }
        }

        /// <summary>
        /// Copies only top-level *.wav files from src/sounds into dst/sounds and never overwrites a
        /// file that already exists. If the source has no sounds folder, nothing is created.
        /// </summary>
        private static void CopyPresetSoundFiles(string srcDir, string dstDir)
        {
            string srcSounds = Path.Combine(srcDir, "sounds");
            if (!Directory.Exists(srcSounds)) return;
            string dstSounds = Path.Combine(dstDir, "sounds");
            Directory.CreateDirectory(dstSounds);
            foreach (string src in Directory.GetFiles(srcSounds, "*.wav"))
            {
                string dst = Path.Combine(dstSounds, Path.GetFileName(src));
                if (!File.Exists(dst)) File.Copy(src, dst);
            }
        }

        /// <summary>
        /// Hashes the data with SHA-256 and passes the digest and the character count to
        /// CompatUtil.ToHexLower. Callers ask for 10 characters in WAV file names and 12 for export
        /// de-duplication.
        /// </summary>
        private static string ComputeSha256Hex(byte[] data, int chars)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data);
                return CompatUtil.ToHexLower(h, chars);
            }
        }

        // ------------------------------------------------------------------ CRUD
        public bool IsBuiltInId(string presetId)
        {
            // Checks only the template map, not the IsBuiltIn flag. Null or blank Ids give false
            // instead of a lookup exception.
            return !string.IsNullOrWhiteSpace(presetId) && _builtInTemplates.ContainsKey(presetId);
        }

        /// <summary>
        /// Never returns null for a non-null Id: an unknown Id falls back to the classic mix, then
        /// to builtin-blue. Callers that need to know whether the Id exists should use
        /// TryGetPreset. A null Id throws from the dictionary lookup.
        /// </summary>
        public PresetConfig GetPreset(string presetId)
        {
            PresetConfig found;
            if (_presets.TryGetValue(presetId, out found)) return found;
            PresetConfig fallback;
            if (_presets.TryGetValue("builtin-mix-classic4", out fallback)) return fallback;
            return _presets["builtin-blue"];
        }

        public bool TryGetPreset(string presetId, out PresetConfig preset)
        {
            return _presets.TryGetValue(presetId, out preset);
        }

        /// <summary>
        /// Refuses any preset flagged built-in or carrying a template Id. The stored object and the
        /// file both come from a clone, not the argument.
        /// </summary>
        public void SavePreset(PresetConfig preset)
        {
            if (preset.IsBuiltIn || _builtInTemplates.ContainsKey(preset.Id))
                throw new InvalidOperationException("内置方案为只读模板，不能直接保存修改，请另存为新方案。");

            PresetConfig clone = preset.Clone();

            // 修剪与默认相同的冗余字段
            foreach (string k in clone.Keys.Where(kv => kv.Value.IsDefault()).Select(kv => kv.Key).ToList())
            {
                // Overrides whose IsDefault() is true are dropped before saving, so the saved file
                // and the live entry may hold fewer keys than the preset passed in.
                clone.Keys.Remove(k);
            }

            // The preset folder and its sounds subfolder are created on every save, so a new
            // preset always has a place for imported WAVs.
            string dir = GetPresetDir(clone.Id);
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(dir, "sounds"));
            string cfgPath = Path.Combine(dir, "preset.json");
            string json = JsonConvert.SerializeObject(clone, Formatting.Indented);
            // Encoding.UTF8 here writes a byte-order mark, unlike the ZIP export. Json.NET and the
            // UTF-8 reader used by TryLoadPresetFile read it either way.
            File.WriteAllText(cfgPath, json, Encoding.UTF8);
            // The live map holds the pruned clone, and it replaces any earlier entry with the same
            // Id.
            _presets[clone.Id] = clone;
        }

        /// <summary>
        /// With a known base Id this delegates to CreateNewPresetFromWorkingCopy using the stored
        /// base and its folder. An unknown or blank base Id silently gives a blank preset instead.
        /// </summary>
        public PresetConfig CreateNewPreset(string name, string basePresetId = null)
        {
            PresetConfig basePreset;
            if (!string.IsNullOrWhiteSpace(basePresetId) && _presets.TryGetValue(basePresetId, out basePreset))
            {
                return CreateNewPresetFromWorkingCopy(name, basePreset, GetPresetDir(basePreset.Id));
            }

            // Custom Ids follow the same shape as imported ones: "custom-", a 14-digit local
            // timestamp, "-" and six GUID hex characters.
            string id = string.Format("custom-{0:yyyyMMddHHmmss}-{1}", DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 6));
            var preset = new PresetConfig
            {
                SchemaVersion = 1,
                Id = id,
                Name = string.IsNullOrWhiteSpace(name) ? "新建方案" : name.Trim(),
                Author = Environment.UserName,
                Description = "用户自定义方案",
                IsBuiltIn = false,
                Global = new GlobalSoundConfig()
            };
            SavePreset(preset);
            // Returns a fresh Clone() of the saved preset, not the object handed to SavePreset.
            return preset.Clone();
        }

        /// <summary>
        /// 基于一份"内存中的工作副本"另存为新方案，并把当前处于试听态的
        /// KeyOverride（哪怕未点按"保存"）一并搬过去。让用户可以安全地实验音色，
        /// 满意后直接通过"另存为"沉淀下来，而绝不动用任何内置方案。
        /// </summary>
        public PresetConfig CreateNewPresetFromWorkingCopy(string name, PresetConfig source, string sourceDir)
        {
            string id = string.Format("custom-{0:yyyyMMddHHmmss}-{1}", DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 6));
            string newName = string.IsNullOrWhiteSpace(name) ? (source.Name + " (自定义)") : name.Trim();
            // Clone is given the new Id and name, and false as its third argument. The default
            // name appends " (自定义)" to the source name when none is given.
            PresetConfig clone = source.Clone(id, newName, false);
            clone.Author = Environment.UserName;
            // 把源目录里的自定义 wav 复制到新目录，避免新方案找不到音色
            CopyPresetSoundFiles(sourceDir, GetPresetDir(id));
            // The source's custom WAVs are copied first, so "sounds/…" references in the clone
            // resolve inside the new folder once it is saved.
            SavePreset(clone);
            return clone.Clone();
        }

        /// <summary>
        /// 仅改"显示名"（可选同步 Description），绝不触碰内置方案。
        /// 用于把"保存方案"拆成"轻量命名"，避免误把当前创意覆盖到错的对象上。
        /// </summary>
        public PresetConfig RenamePreset(string presetId, string newName, string description = null)
        {
            // GetPreset's fallback means an unknown Id resolves to a built-in, which the check
            // below then rejects with the built-in message.
            PresetConfig original = GetPreset(presetId);
            if (original.IsBuiltIn || _builtInTemplates.ContainsKey(original.Id))
                throw new InvalidOperationException("内置方案不可修改名称，请先另存为新方案。");
            PresetConfig clone = original.Clone();
            if (!string.IsNullOrWhiteSpace(newName)) clone.Name = newName.Trim();
            // A null description keeps the old one; an empty string clears it. A blank name keeps
            // the old name.
            if (description != null) clone.Description = description.Trim();
            SavePreset(clone);
            return clone;
        }

        /// <summary>把内置方案强制回退到模板（覆盖自定义保存）。</summary>
        public PresetConfig ResetBuiltInPreset(string presetId)
        {
            // For a template Id, the live entry is rebuilt from the template and its folder, if
            // any, is deleted. Any other Id just returns GetPreset.
            if (_builtInTemplates.TryGetValue(presetId, out PresetConfig template))
            {
                PresetConfig clone = template.Clone(null, null, true);
                string presetDir = GetPresetDir(presetId);
                if (Directory.Exists(presetDir))
                {
                    // Deletion failures are swallowed, so the reset still takes effect in memory
                    // even if files remain.
                    try { Directory.Delete(presetDir, true); } catch { }
                }
                _presets[presetId] = clone;
                return clone;
            }
            return GetPreset(presetId);
        }

        public bool DeletePreset(string presetId)
        {
            PresetConfig p;
            // Unknown Ids and entries flagged built-in return false and nothing is removed.
            if (!_presets.TryGetValue(presetId, out p) || p.IsBuiltIn) return false;
            _presets.Remove(presetId);

            string dir = GetPresetDir(presetId);
            if (Directory.Exists(dir))
            {
                // The entry has already left the live map. A failed folder delete is ignored and
                // true is still returned, so the folder could load again next start.
                try { Directory.Delete(dir, true); } catch { }
            }
            return true;
        }

        /// <summary>
        /// 往指定方案的 <c>sounds/</c> 目录导入一条自定义 WAV，返回要写进方案 JSON 的引用路径。
        /// 校验为真实 WAV，按 SHA256(10 hex)+原文件名 落盘；已存在同哈希同名文件则复用不覆盖。
        /// </summary>
        public string ImportWavIntoPreset(string presetId, string sourceWavPath)
        {
            // Built-in Ids are refused because their folder is not where their sounds come from.
            if (IsBuiltInId(presetId))
                throw new InvalidOperationException("内置方案不可导入自定义 WAV，请先另存为新方案。");
            if (!File.Exists(sourceWavPath))
                throw new FileNotFoundException("找不到指定的 WAV 文件。", sourceWavPath);

            // The whole file is read and checked with WavLoader before anything is written, so an
            // invalid file leaves no partial copy behind.
            byte[] data = File.ReadAllBytes(sourceWavPath);
            // 严格 RIFF 'fmt ' 校验，避免把任意扩展名的二进制拷成自定义音色触发解码异常
            WavLoader.LoadFromBytes(data);

            string hash = ComputeSha256Hex(data, 10);
            string origName = Path.GetFileNameWithoutExtension(sourceWavPath);
            string safe = SanitizeFileName(origName);
            // File name is the sanitized original name cut to 28 characters, plus "_" and a
            // 10-character hash. For example "My Click.wav" becomes "My_Click_<hash>.wav", so the
            // same clip imported twice lands on the same file.
            if (safe.Length > 28) safe = safe.Substring(0, 28);
            string fileName = safe + "_" + hash + ".wav";

            string dir = Path.Combine(GetPresetDir(presetId), "sounds");
            Directory.CreateDirectory(dir);
            string dst = Path.Combine(dir, fileName);
            // An existing file with the same name is kept as is, yet the cache entry for that path
            // is invalidated either way.
            if (!File.Exists(dst)) File.WriteAllBytes(dst, data);
            _soundLibrary.InvalidatePath(dst);

            // The returned reference is relative to the preset folder, the form used in preset
            // JSON and listed by ListPresetCustomSounds.
            return "sounds/" + fileName;
        }

        /// <summary>枚举方案 sounds 目录下的全部 WAV 相对路径（"sounds/xxx.wav"），给 UI 覆盖配置面板选取。</summary>
        public IReadOnlyList<string> ListPresetCustomSounds(string presetId)
        {
            // Lists only top-level .wav files, sorted case-insensitively. A missing folder gives
            // an empty array rather than an error.
            string dir = Path.Combine(GetPresetDir(presetId), "sounds");
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            return Directory.GetFiles(dir, "*.wav")
                .Select(f => "sounds/" + Path.GetFileName(f))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 在"工作副本"内部就地把外部方案里的按键"借"过来（保持 Muted 态同步）。
        /// 这样"保存方案"的一切索引/资产都是一回事，"另存为"完全不需要特殊处理。
        /// </summary>
        public void BorrowKeysIntoWorkingCopy(PresetConfig target, string targetDir, string sourcePresetId, IReadOnlyList<string> keyIds)
        {
            if (target.IsBuiltIn || _builtInTemplates.ContainsKey(target.Id))
                throw new InvalidOperationException("内置方案不可修改，请先另存为新方案。");
            // An unknown source Id falls back through GetPreset to a built-in preset and borrows
            // from it.
            PresetConfig src = GetPreset(sourcePresetId);
            string srcDir = GetPresetDir(src.Id);
            string dstSoundsDir = Path.Combine(targetDir, "sounds");
            Directory.CreateDirectory(dstSoundsDir);

            foreach (string kid in keyIds)
            {
                KeySoundOverride srcOv;
                src.Keys.TryGetValue(kid, out srcOv);
                // Each borrowed key resolves to the source's effective clips: its override when
                // non-blank, else the source's Global defaults.
                string dSrc = !string.IsNullOrWhiteSpace(srcOv?.Down.Sound) ? srcOv.Down.Sound : src.Global.DefaultDownSound;
                string uSrc = !string.IsNullOrWhiteSpace(srcOv?.Up.Sound) ? srcOv.Up.Sound : src.Global.DefaultUpSound;

                // The borrowed override replaces any existing one. Offsets are rebased so that key
                // plus global stays what it was in the source: source global gain 2 dB, key +1 dB
                // and target global −1 dB store 1 + 2 − (−1) = 4, and 4 + (−1) = 3. The key-up
                // switch becomes Up.Muted only when the source has no override for that key.
                target.Keys[kid] = new KeySoundOverride
                {
                    Muted = srcOv?.Muted ?? false,
                    Down = new PhaseSoundConfig
                    {
                        Sound = RewriteSoundRefForBorrow(dSrc, srcDir, dstSoundsDir),
                        PitchKey = (srcOv?.Down.PitchKey ?? 0f) + src.Global.PitchKey - target.Global.PitchKey,
                        GainDb = (srcOv?.Down.GainDb ?? 0f) + src.Global.GainDb - target.Global.GainDb,
                        Muted = srcOv?.Down.Muted ?? false
                    },
                    Up = new PhaseSoundConfig
                    {
                        Sound = RewriteSoundRefForBorrow(uSrc, srcDir, dstSoundsDir),
                        PitchKey = (srcOv?.Up.PitchKey ?? 0f) + src.Global.PitchKey - target.Global.PitchKey,
                        GainDb = (srcOv?.Up.GainDb ?? 0f) + src.Global.GainDb - target.Global.GainDb,
                        Muted = srcOv?.Up.Muted ?? !src.Global.EnableKeyUp
                    }
                };
            }
            // Preloads the target from targetDir, so copied clips are loaded from the folder they
            // were just copied into.
            _soundLibrary.PreloadPreset(target, targetDir);
        }

        /// <summary>从另一方案借用指定按键并直接保存目标方案。</summary>
        public PresetConfig BorrowKeysFromPreset(string targetPresetId, string sourcePresetId, IReadOnlyList<string> keyIds)
        {
            // Unlike the working-copy version, this loads the stored target, borrows into a clone
            // of it and saves that clone at once.
            PresetConfig target = GetPreset(targetPresetId);
            if (target.IsBuiltIn || _builtInTemplates.ContainsKey(target.Id))
                throw new InvalidOperationException("内置方案不可修改，请先另存为新方案。");
            PresetConfig clone = target.Clone();
            BorrowKeysIntoWorkingCopy(clone, GetPresetDir(clone.Id), sourcePresetId, keyIds);
            SavePreset(clone);
            return clone;
        }

        /// <summary>把某个音源引用拷入目标方案的 sounds/，返回新的引用串；内置引用原样返回。</summary>
        private string RewriteSoundRefForBorrow(string soundRef, string sourceSoundDir, string targetSoundsDir)
        {
            // Blank references become null, leaving that phase without an explicit clip.
            if (string.IsNullOrWhiteSpace(soundRef)) return null;
            // Built-in references play from the application's packs and are kept unchanged. Every
            // other reference, switch ones included, is copied into the target as a file.
            if (soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase)) return soundRef;
            // A reference the library cannot resolve becomes null rather than pointing at a
            // missing file.
            string src = _soundLibrary.ResolveFilePath(soundRef, sourceSoundDir);
            if (src == null) return null;
            string fn = Path.GetFileName(src);
            string dst = Path.Combine(targetSoundsDir, fn);
            // Copied under its own file name and never overwritten, so a different clip with the
            // same name already in the target is kept and referenced instead.
            if (!File.Exists(dst)) File.Copy(src, dst, false);
            return "sounds/" + fn;
        }

        /// <summary>
        /// 把方案音源引用改写为"说明性名字"（"sounds/" + SanitizeFileName），供单方案整包 ZIP 导出用。
        /// 已打包的随行轴体引用改写为 ZIP 内的轴体路径；相同内容的音频只收录一次。
        /// </summary>
        private string RewriteSoundRefForExport(string soundRef, string srcDir, Dictionary<string, string> hashToName, Dictionary<string, byte[]> archiveFiles, IReadOnlyDictionary<string, PreparedSwitchArchive> preparedSwitches = null)
        {
            // Blank references and clips that cannot be read return null. Every reference that is
            // kept points inside the archive.
            if (string.IsNullOrWhiteSpace(soundRef)) return null;
            string trimmed = soundRef.Trim();
            // Switch references are rewritten only when their switch was bundled and its prepared
            // archive knows this exact reference. Otherwise they fall through and are embedded as
            // plain WAVs.
            if (trimmed.StartsWith("switch:", StringComparison.OrdinalIgnoreCase) && preparedSwitches != null && preparedSwitches.Count > 0)
            {
                string rest = trimmed.Substring("switch:".Length).Replace('\\', '/');
                int slash = rest.IndexOf('/');
                if (slash > 0)
                {
                    string swId = rest.Substring(0, slash);
                    PreparedSwitchArchive prepared;
                    if (preparedSwitches.TryGetValue(swId, out prepared))
                    {
                        string rel;
                        if (prepared.OriginalRefToFileName.TryGetValue(trimmed, out rel))
                            return "switch:" + prepared.SafeSwitchId + "/" + rel;
                    }
                }
            }
            byte[] bytes = _soundLibrary.ReadSoundBytes(trimmed, srcDir);
            if (bytes == null || bytes.Length == 0) return null;

            // The 12-character content hash de-duplicates clips: a second reference to identical
            // bytes gets the path assigned the first time.
            string hash = ComputeSha256Hex(bytes, 12);
            string existing;
            if (hashToName.TryGetValue(hash, out existing)) return existing;

            string baseName;
            if (trimmed.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
            {
                // Built-in references are named after pack and clip. For example
                // "builtin:mahjong/normal_down_1.wav" becomes "sounds/mahjong_normal_down_1.wav",
                // so built-in clips are carried inside the package too.
                baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(trimmed.Substring("builtin:".Length).Replace('/', '_').Replace('\\', '_')));
            }
            else
            {
                baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(trimmed));
            }
            string relPath = "sounds/" + baseName + ".wav";
            // When a different clip already took that name, six hash characters are appended, for
            // example "sounds/click_<6 hex>.wav".
            if (archiveFiles.ContainsKey(relPath)) relPath = "sounds/" + baseName + "_" + hash.Substring(0, 6) + ".wav";

            hashToName[hash] = relPath;
            archiveFiles[relPath] = bytes;
            return relPath;
        }

        /// <summary>
        /// Keeps letters, which includes non-Latin ones, digits, '-' and '_', and turns every other
        /// character into '_'. Only an empty Id gives "preset"; a null Id throws.
        /// </summary>
        private static string SanitizeId(string id)
        {
            StringBuilder sb = new StringBuilder(id.Length);
            foreach (char ch in id)
            {
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
                else sb.Append('_');
            }
            return sb.Length > 0 ? sb.ToString() : "preset";
        }

        /// <summary>
        /// Replaces invalid file-name characters, spaces and '/' with '_' and trims leading and
        /// trailing underscores. "my clip" becomes "my_clip", and a name made only of spaces ends
        /// up as "sound".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char ch in name)
            {
                if (invalid.Contains(ch) || ch == ' ' || ch == '/') sb.Append('_');
                else sb.Append(ch);
            }
            var result = sb.ToString().Trim('_');
            return string.IsNullOrEmpty(result) ? "sound" : result;
        }

        /// <summary>
        /// Ranks pack ids by weighted use, down phases counting twice as much as up, and returns at
        /// most six for the card preview.
        /// </summary>
        private static IReadOnlyList<string> ExtractPreviewPacks(PresetConfig preset)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The Global defaults are weighted as if they covered every key without an override,
            // counting 108 keys. With 30 overrides, gWeight is 78, so the default down adds 156
            // and the default up adds 78. Each unmuted override adds 2 for its down pack and 1 for
            // its up pack.
            int gWeight = Math.Max(1, 108 - preset.Keys.Count);
            WeightIn(preset.Global.DefaultDownSound, gWeight * 2, counts);
            if (preset.Global.EnableKeyUp)
                WeightIn(preset.Global.DefaultUpSound, gWeight, counts);

            foreach (KeySoundOverride ov in preset.Keys.Values)
            {
                if (ov.Muted) continue;
                WeightIn(!string.IsNullOrWhiteSpace(ov.Down.Sound) ? ov.Down.Sound : preset.Global.DefaultDownSound, 2, counts);
                if (preset.Global.EnableKeyUp && !ov.Up.Muted)
                    WeightIn(!string.IsNullOrWhiteSpace(ov.Up.Sound) ? ov.Up.Sound : preset.Global.DefaultUpSound, 1, counts);
            }

            // Highest weight first. Ties are not broken by name.
            return counts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).Take(6).ToList();
        }

        /// <summary>
        /// Sort rank for built-in cards. The listed mixes take 0–8, classic switches 10–15 and
        /// featured packs 16–27. Every other built-in gets 99 and sorts by name after them.
        /// </summary>
        private static int BuiltInOrder(string id)
        {
            switch (id)
            {
                // 一级置顶：方案卡片内置首选推荐的 Mix 方案
                case "builtin-mix-classic4": return 0;
                case "builtin-mix-gaming": return 1;
                case "builtin-mix-coder": return 2;
                case "builtin-mix-zen": return 3;
                case "builtin-mix-hifi": return 4;
                case "builtin-mix-porcelain": return 5;
                case "builtin-mix-retro8bit": return 6;
                case "builtin-mix-lullaby": return 7;
                case "builtin-mix-vintage-ibm": return 8;
                // 二级置顶：经典标杆轴体
                case "builtin-blue": return 10;
                case "builtin-brown": return 11;
                case "builtin-red": return 12;
                case "builtin-black": return 13;
                case "builtin-silver": return 14;
                case "builtin-jade": return 15;
                // 三级置底：原创精选与新增特色
                case "builtin-mahjong": return 16;
                case "builtin-raindrop": return 17;
                case "builtin-ceramic": return 18;
                case "builtin-silent": return 19;
                case "builtin-holypanda": return 20;
                case "builtin-buckling": return 21;
                case "builtin-topre": return 22;
                case "builtin-typewriter": return 23;
                case "builtin-muyu": return 24;
                case "builtin-bamboo": return 25;
                case "builtin-kalimba": return 26;
                case "builtin-chiptune": return 27;
                default: return 99;
            }
        }

        // ---------------- 私有静态辅助 ----------------
        private static void CollectBuiltInPack(string soundRef, HashSet<string> seen, List<string> packs)
        {
            // Records the pack part of a built-in reference once, lowercased. Non-built-in
            // references and references without a pack name before the first '/' are ignored.
            if (string.IsNullOrWhiteSpace(soundRef)) return;
            if (!soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase)) return;
            int slash = soundRef.IndexOf('/');
            if (slash <= 8) return;
            string pack = soundRef.Substring(8, slash - 8).ToLowerInvariant();
            if (seen.Add(pack)) packs.Add(pack);
        }

        /// <summary>
        /// Adds weight to the pack id ExtractPackId derives. Blank references add nothing, so they
        /// are not counted as "brown".
        /// </summary>
        private static void WeightIn(string soundRef, int weight, Dictionary<string, int> counts)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return;
            string pack = ExtractPackId(soundRef);
            int ex;
            counts[pack] = counts.TryGetValue(pack, out ex) ? ex + weight : weight;
        }

        /// <summary>
        /// Files the full trimmed reference under its switch id. For example
        /// "switch:abc/sounds/d.wav" is added to the list for "abc". Repeated references are kept,
        /// and references without an id before '/' are skipped.
        /// </summary>
        private static void RecordSwitchRef(string soundRef, Dictionary<string, List<string>> refsBySwitch)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return;
            string trimmed = soundRef.Trim();
            if (!trimmed.StartsWith("switch:", StringComparison.OrdinalIgnoreCase)) return;

            string rest = trimmed.Substring("switch:".Length).Replace('\\', '/');
            int slash = rest.IndexOf('/');
            if (slash <= 0) return;
            string swId = rest.Substring(0, slash);
            List<string> refs;
            if (!refsBySwitch.TryGetValue(swId, out refs))
            {
                refs = new List<string>();
                refsBySwitch[swId] = refs;
            }
            refs.Add(trimmed);
        }

        /// <summary>
        /// Rewrites "switch:&lt;id&gt;/&lt;path&gt;" using the remap. For example, with abc mapped
        /// to local id xyz and "sounds/d.wav" mapped to "d_1.wav", the reference becomes
        /// "switch:xyz/d_1.wav". A path missing from the file map keeps its name. Non-switch
        /// references come back trimmed, and blank ones unchanged.
        /// </summary>
        private static string RewriteSwitchRef(string soundRef, Dictionary<string, (string, Dictionary<string, string>)> switchIdRemap)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return soundRef;
            string trimmed = soundRef.Trim();
            if (!trimmed.StartsWith("switch:", StringComparison.OrdinalIgnoreCase)) return trimmed;
            string rest = trimmed.Substring("switch:".Length).Replace('\\', '/');
            int slash = rest.IndexOf('/');
            // References with no id or nothing after the slash are returned as they are.
            if (slash <= 0 || slash >= rest.Length - 1) return trimmed;
            string swId = rest.Substring(0, slash);
            string relPath = rest.Substring(slash + 1);
            if (switchIdRemap.TryGetValue(swId, out var remap))
            {
                string mappedRel = remap.Item2.TryGetValue(relPath, out var mr) ? mr : relPath;
                return "switch:" + remap.Item1 + "/" + mappedRel;
            }
            return trimmed;
        }
    }
}
