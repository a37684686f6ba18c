/*
 * Keeps the catalogue of key-switch sound packs: a fixed set of built-in packs created in memory,
 * and custom packs that are read from and written to one folder per pack under the data directory.
 * Built-ins are registered before custom packs are loaded, and every write path checks the
 * built-in dictionary so a custom pack can never take a built-in id. Custom packs can be saved
 * from sound references, extended with validated WAV files, deleted, exported to a zip, and
 * imported back from a zip or a prepared WAV dictionary. On import, a pack whose id and content
 * match an existing custom pack is reused instead of duplicated. Each sound slot holds a
 * "builtin:" or "switch:" reference string that the sound library resolves; ResolveSoundForRole
 * chooses a slot for a key role, falling back to other slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FenroRio.Audio;
using FenroRio.Models;
using Newtonsoft.Json;

namespace FenroRio.Services
{
    /// <summary>
    /// 轴体音色 Pack 管理服务：
    /// - 内置 Pack：硬编码 ~40 个预设轴体（青轴/茶轴/红轴/黑轴/银轴/翡翠轴/麻将/石子音/雨滴/青瓷/静音/圣熊猫/Model M 等）。
    /// - 自定义 Pack：用户从已解锁的音色 或 本地 WAV 创建，持久化到 data/switches/{id}/switch.json + sounds/。
    /// - 自定义 Pack 可导出为一个 .zip 压缩包供分享，导入时做 Pack 级去重（相同内容复用同一 switchId）。
    /// </summary>
    public sealed class SwitchLibraryService
    {
        /// <summary>
        /// Shared sound library; this service reads sound bytes through it and tells it which
        /// cached paths to drop after WAV files are written.
        /// </summary>
        private readonly SoundLibraryService _soundLibrary;
        /// <summary>
        /// Built-in packs keyed by id, ignoring case, so "Blue" and "blue" are the same key; filled
        /// once in the constructor and never changed afterwards.
        /// </summary>
        private readonly Dictionary<string, SwitchPackConfig> _builtIns = new Dictionary<string, SwitchPackConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In-memory cache of custom packs, also case-insensitive; every save, import and delete
        /// updates this dictionary along with the disk copy under SwitchesRootDir.
        /// </summary>
        private readonly Dictionary<string, SwitchPackConfig> _customs = new Dictionary<string, SwitchPackConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>data/switches 目录（自定义 Pack 存这里）。</summary>
        public string SwitchesRootDir { get; }

        /// <summary>
        /// The order of steps matters: the switches folder is created first so loading can
        /// enumerate it, and InitBuiltInSwitches runs before LoadCustomSwitches because the loader
        /// skips any custom pack whose id is already a built-in.
        /// </summary>
        public SwitchLibraryService(string dataDir, SoundLibraryService soundLibrary)
        {
            _soundLibrary = soundLibrary;
            SwitchesRootDir = Path.Combine(dataDir, "switches");
            Directory.CreateDirectory(SwitchesRootDir);

            // 告知音色库"轴体"来源的子目录
            _soundLibrary.CustomSwitchesRootDir = SwitchesRootDir;

            InitBuiltInSwitches();
            LoadCustomSwitches();
        }

        #region 内置 Pack 硬编码（让新手不空、首发即丰富）

        /// <summary>
        /// Registers every built-in pack in _builtIns; none are written to disk, and their sound
        /// references all point to "builtin:" resources.
        /// </summary>
        private void InitBuiltInSwitches()
        {
            // Local helper that builds one built-in pack; a repeated id would replace the earlier
            // entry, since it assigns through the indexer rather than Add.
            void Add(
                string id,
                string name,
                string shortName,
                string cat,
                string tagline,
                string color,
                string deepColor)
            {
                // Every built-in fills all ten slots with the same file-name pattern under its own
                // id, e.g. id "blue" gives NormalDown "builtin:blue/normal_down_1.wav", so
                // ResolveSoundForRole never needs its fallbacks for built-ins.
                _builtIns[id] = new SwitchPackConfig
                {
                    Id = id,
                    Name = name,
                    ShortName = shortName,
                    Category = cat,
                    Tagline = tagline,
                    Color = color,
                    DeepColor = deepColor,
                    IsBuiltIn = true,
                    BuiltInPresetId = "builtin-" + id,
                    Sounds = new SwitchPackSounds
                    {
                        NormalDown = "builtin:" + id + "/normal_down_1.wav",
                        NormalUp = "builtin:" + id + "/normal_up_1.wav",
                        ModDown = "builtin:" + id + "/mod_down.wav",
                        ModUp = "builtin:" + id + "/mod_up.wav",
                        BigDown = "builtin:" + id + "/big_down.wav",
                        BigUp = "builtin:" + id + "/big_up.wav",
                        EnterDown = "builtin:" + id + "/enter_down.wav",
                        EnterUp = "builtin:" + id + "/enter_up.wav",
                        SpaceDown = "builtin:" + id + "/space_down.wav",
                        SpaceUp = "builtin:" + id + "/space_up.wav"
                    }
                };
            }

            // Arguments in order: id, display name, short name, category (linear, tactile or
            // special), tagline, main color and deep color as hex strings; display order comes
            // from BuiltInOrder, not from the order of these calls.
            Add("blue", "青轴音 · 脆爽段落", "青轴", "tactile", "樱桃青轴 · 两段清脆咔哒", "#3b82f6", "#1e3a8a");
            Add("brown", "茶轴音 · 办公微段落", "茶轴", "tactile", "樱桃茶轴 · 温和克制办公", "#9c6644", "#432818");
            Add("red", "红轴音 · 静音绵密", "红轴", "linear", "樱桃红轴 · 精润静音线性", "#ef4444", "#7f1d1d");
            Add("black", "黑轴音 · 沉稳重压", "黑轴", "linear", "樱桃黑轴 · 扎实厚重直上直下", "#525b6a", "#141821");
            Add("silver", "银轴音 · 极速电竞", "银轴", "linear", "樱桃银轴 · 短键程利落高频", "#dbe4f0", "#64748b");
            Add("jade", "翡翠轴 · 强脆扭簧", "翡翠轴", "tactile", "樱桃绿系 · Clickbar 强脆双响", "#10b981", "#065f46");
            Add("mahjong", "麻将音 · 石子客制化", "麻将音", "linear", "客制化 · 温润石子空腔混声", "#fbbf24", "#92400e");
            Add("raindrop", "雨滴音 · 奶油水润", "雨滴音", "linear", "客制化 · 清透水润奶油雨滴", "#06b6d4", "#155e75");
            Add("ceramic", "青瓷音 · 陶瓷键帽", "青瓷音", "linear", "釉面陶瓷 · 清越脆瓷叩击共鸣", "#2dd4bf", "#134e4a");
            Add("silent", "静音冰晶 · 深夜软弹", "静音轴", "linear", "硅胶消音 · 深夜低噪软弹绵密", "#94a3b8", "#334155");
            Add("holypanda", "圣熊猫 · 饱满大段落", "圣熊猫", "tactile", "提前大段落 · 饱满扎实回弹", "#f472b6", "#9d174d");
            Add("buckling", "屈蹲弹簧 · Model M", "弹簧轴", "tactile", "经典屈蹲 · 金属弹簧震颤余韵", "#6366f1", "#312e81");
            Add("topre", "静电容 · HHKB噗噗音", "静电容", "special", "橡胶碗噗噗声 + 滑块清脆回弹", "#8b5cf6", "#4c1d95");
            Add("typewriter", "复古打字机 · 机械黄铜", "打字机", "special", "金属字锤 + 回车黄铜叮当铃", "#fde047", "#854d0e");
            Add("muyu", "木鱼音 · 功德禅意", "木鱼音", "special", "梨花木中空共鸣 · 敲字功德+1", "#ea580c", "#7c2d12");
            Add("bamboo", "竹韵音 · 翠竹空鸣", "竹韵音", "special", "空心翠竹 · 清爽竹筒叩击回响", "#84cc16", "#365314");
            Add("kalimba", "卡林巴 · 拇指八音", "卡林巴", "special", "木箱弹片 · 治愈系泛音八音盒", "#c084fc", "#581c87");
            Add("chiptune", "像素芯片 · 8-Bit 掌机", "像素音", "special", "复古掌机 · 方波脉冲 + 金币回车", "#f43f5e", "#881337");

            // 轴体扩充（客制化/改装轴风格）
            Add("milk_yellow", "奶黄轴 · 闷响石子", "奶黄轴", "linear", "乳壳经典 · 圆润闷响石子客制化", "#facc15", "#a16207");
            Add("oil_king", "黑金油王 · 深沉低炮", "黑金油", "linear", "全尼龙厚润 · 深沉低音炮触底", "#334155", "#0f172a");
            Add("cream", "冰淇淋 · 全POM脆滑", "冰淇淋", "linear", "全POM材质 · 干爽磨砂长音柱脆滑", "#fef08a", "#b45309");
            Add("tangerine", "金橘轴 · UHMWPE清响", "金橘轴", "linear", "UHMWPE壳体 · 顺滑明亮清朗回弹", "#fb923c", "#9a3412");
            Add("alpaca", "羊驼轴 · JWK均衡脆", "羊驼轴", "linear", "JWK教科书 · 均衡干净客制化嗒嗒", "#f9a8d4", "#831843");
            Add("ink_black", "黑墨水 · 透壳凝脂", "黑墨水", "linear", "烟熏透壳 · 沉实凝脂微弹余韵", "#475569", "#020617");
            Add("matcha", "抹茶拿铁 · 奶油软绵", "抹茶轴", "linear", "Poron+长簧 · 温和绵软低疲劳", "#4ade80", "#14532d");
            Add("quartz", "粉晶石英 · 玻璃透亮", "粉晶轴", "linear", "全PC透明壳 · 晶莹通透脆响", "#fda4af", "#9f1239");
            Add("lavender", "薰衣草 · 尼龙哑光", "薰衣草", "linear", "全尼龙壳 · 干燥哑光复古韵律", "#a78bfa", "#5b21b6");
            Add("rosewood", "花梨木 · 实木腔体", "花梨木", "linear", "红木实木壳 · 温润木质中低泛音", "#b45309", "#451a03");
            Add("magnetic", "磁玉轴 · Hall极净", "磁玉轴", "linear", "霍尔磁轴 · 无弹片杂音极净触发", "#38bdf8", "#0369a1");
            Add("gold_pink", "金粉轴 · 轻盈码字", "金粉轴", "linear", "轻克数柔弹 · 连击轻巧不震手", "#fecdd3", "#be123c");
            Add("flame_red", "烈焰红 · 集中脆麻", "烈焰红", "linear", "加长轴心 · 高频聚拢脆麻将音", "#f87171", "#991b1b");
            Add("alu_cnc", "铝坨坨 · 金属共鸣", "铝坨坨", "linear", "无棉CNC铝壳 · 冷冽清亮金属泛音", "#cbd5e1", "#475569");
            Add("peach_silent", "水蜜桃 · 静音微弹", "水蜜桃", "linear", "环状硅胶消音 · 温暖圆润软桃底", "#fdba74", "#9a3412");
            Add("ivory", "象牙白 · 厚PBT沉韵", "象牙白", "linear", "加厚PBT+FR4 · 温润厚实象牙声", "#e7e5e4", "#57534e");
            Add("obsidian_lin", "黑曜石 · 脆硬HIFI", "黑曜石", "linear", "高硬POK+碳定 · 清脆果断石子音", "#64748b", "#1e293b");

            // 段落（Tactile）扩充
            Add("boba_u4t", "U4T 奶茶 · 提前大段", "U4T", "tactile", "Thocky大段落 · 浑厚圆润强回弹", "#d6b88d", "#785c3a");
            Add("boba_u4", "U4 静音茶 · 消音段落", "静音茶", "tactile", "静音大段落 · 明显肉感却极安静", "#e2e8f0", "#64748b");
            Add("zealios", "紫罗兰 V2 · 水晶强段", "紫轴V2", "tactile", "透明PC强段 · 锐利玻璃感回弹", "#9333ea", "#3b0764");
            Add("kiwi", "奇异果 · 翠绿脆段", "奇异果", "tactile", "T1系脆绿 · 水润清亮中高频段落", "#65a30d", "#365314");
            Add("box_navy", "厚海蓝 · 重磅扭簧", "海蓝轴", "tactile", "加粗扭簧 · 重磅炸裂双击咔哒", "#1d4ed8", "#172554");
            Add("box_white", "白枭轴 · 轻脆扭簧", "白枭轴", "tactile", "轻量Clickbar · 轻快爽脆单咔哒", "#f8fafc", "#94a3b8");
            Add("mx_green", "重青绿 · 重手强青", "重青轴", "tactile", "樱桃重青 · 低沉稳重硬核咔哒", "#15803d", "#052e16");
            Add("mx_clear", "白轴 · 重阻尼大茶", "MX白", "tactile", "渐进重阻尼 · 老牌程序员稳重段", "#94a3b8", "#1e293b");
            Add("amber_alps", "琥珀 Alps · 复古弹片", "Alps", "tactile", "SKCM金属弹片 · 独特铁片双阶咔嚓", "#d97706", "#451a03");
            Add("blueberry", "蓝莓轴 · 双阶长段", "蓝莓轴", "tactile", "全POM双阶 · 沉厚粘韧双峰段落", "#2563eb", "#1e3a8a");
            Add("sunflower", "向日葵 · POM脆段", "向日葵", "tactile", "POM壳T1 · 中频清晰干脆不拖沓", "#eab308", "#713f12");

            // 特色（Special）扩充
            Add("gong", "铜锣戏韵 · 金石清鸣", "小铜锣", "special", "指尖小铜锣 · 短促金石清鸣余韵", "#f59e0b", "#78350f");
            Add("rainstick", "雨棍沙铃 · 颗粒潮汐", "沙铃音", "special", "木筒沙铃 · 细腻颗粒潮汐ASMR", "#14b8a6", "#134e4a");
        }

        #endregion

        #region 加载与查询

        /// <summary>
        /// Rebuilds _customs from disk. Only subfolders that contain a switch.json count; a file
        /// that fails to read or parse is skipped by the empty catch, so one bad pack cannot stop
        /// the others from loading.
        /// </summary>
        private void LoadCustomSwitches()
        {
            _customs.Clear();
            if (!Directory.Exists(SwitchesRootDir)) return;

            foreach (var dir in Directory.GetDirectories(SwitchesRootDir))
            {
                var cfgPath = Path.Combine(dir, "switch.json");
                if (!File.Exists(cfgPath)) continue;
                try
                {
                    var json = File.ReadAllText(cfgPath, Encoding.UTF8);
                    var sw = JsonConvert.DeserializeObject<SwitchPackConfig>(json);
                    // A config without an id cannot be keyed, so it is dropped.
                    if (sw == null || string.IsNullOrWhiteSpace(sw.Id)) continue;
                    if (_builtIns.ContainsKey(sw.Id)) continue; // 防止覆盖内置
                    // Forces the flag off whatever the JSON says, so an edited file cannot make a
                    // custom pack act as built-in.
                    sw.IsBuiltIn = false;
                    sw.Sounds = sw.Sounds ?? new SwitchPackSounds();

                    // Fills in values that older or hand-written files may lack, using the same
                    // derivations SaveCustomSwitch uses.
                    if (string.IsNullOrWhiteSpace(sw.ShortName)) sw.ShortName = MakeShortName(sw.Name);
                    if (string.IsNullOrWhiteSpace(sw.DeepColor)) sw.DeepColor = DarkenHexColor(sw.Color);

                    _customs[sw.Id] = sw;
                }
                catch
                {
                    // 忽略损坏的单个 Pack，避免影响整体
                }
            }
        }

        /// <summary>内置 Pack 的固定排序（样式专属轴体紧随传统轴体）。</summary>
        private static int BuiltInOrder(string id)
        {
            // Gives each known built-in id a rank for the listing; any id not named here gets 99
            // and therefore sorts after all ranked ones.
            switch (id)
            {
                case "blue": return 0;
                case "brown": return 1;
                case "red": return 2;
                case "black": return 3;
                case "silver": return 4;
                case "mahjong": return 5;
                case "raindrop": return 6;
                case "ceramic": return 7;
                case "silent": return 8;
                // 客制化/改装轴方向新增系列
                case "milk_yellow": return 9;
                case "oil_king": return 10;
                case "cream": return 11;
                case "tangerine": return 12;
                case "alpaca": return 13;
                case "ink_black": return 14;
                case "matcha": return 15;
                case "quartz": return 16;
                case "lavender": return 17;
                case "rosewood": return 18;
                case "magnetic": return 19;
                case "gold_pink": return 20;
                case "flame_red": return 21;
                case "alu_cnc": return 22;
                case "peach_silent": return 23;
                case "ivory": return 24;
                case "obsidian_lin": return 25;
                // 原有段落/Tactile
                case "jade": return 26;
                case "holypanda": return 27;
                case "buckling": return 28;
                // 段落/Tactile 扩充
                case "boba_u4t": return 29;
                case "boba_u4": return 30;
                case "zealios": return 31;
                case "kiwi": return 32;
                case "box_navy": return 33;
                case "box_white": return 34;
                case "mx_green": return 35;
                case "mx_clear": return 36;
                case "amber_alps": return 37;
                case "blueberry": return 38;
                case "sunflower": return 39;
                // 特色
                case "topre": return 40;
                case "typewriter": return 41;
                case "muyu": return 42;
                case "bamboo": return 43;
                case "kalimba": return 44;
                case "chiptune": return 45;
                case "gong": return 46;
                case "rainstick": return 47;
                default: return 99;
            }
        }

        /// <summary>列举所有内置 + 自定义 Pack（克隆返回）。</summary>
        public IReadOnlyList<SwitchPackConfig> ListAllSwitches()
        {
            // Built-ins come first in rank order, then custom packs sorted by name with the
            // current culture, ignoring case; both parts are Clone() results, not the stored
            // objects.
            var all = _builtIns.Values.OrderBy(s => BuiltInOrder(s.Id)).Select(s => s.Clone())
                .Concat(_customs.Values.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).Select(s => s.Clone()));
            return all.ToList();
        }

        /// <summary>仅列举自定义 Pack（UI 需要区分官方 / 自定义时使用）。</summary>
        public IReadOnlyList<SwitchPackConfig> ListCustomSwitches()
        {
            // Same sorting as the custom half of ListAllSwitches.
            return _customs.Values.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).Select(s => s.Clone()).ToList();
        }

        /// <summary>
        /// Looks in built-ins before customs, so a built-in wins if both hold the id; a null
        /// switchId makes the dictionary lookup throw ArgumentNullException.
        /// </summary>
        public bool TryGetSwitch(string switchId, out SwitchPackConfig sw)
        {
            if (_builtIns.TryGetValue(switchId, out var b))
            {
                sw = b.Clone();
                return true;
            }
            if (_customs.TryGetValue(switchId, out var c))
            {
                sw = c.Clone();
                return true;
            }
            sw = null;
            return false;
        }

        #endregion

        #region 自定义 Pack 存储

        /// <summary>
        /// Folder names always pass through SanitizeId, so an id like "my pack!" maps to the folder
        /// "mypack".
        /// </summary>
        public string GetSwitchDir(string switchId) => Path.Combine(SwitchesRootDir, SanitizeId(switchId));

        /// <summary>
        /// 分配自定义 Pack 的新 Id（形如 sw-20260510202014-ab12cd）。
        /// </summary>
        public string AllocateCustomSwitchId()
        {
            // 形如 sw-20260510202014-ab12cd
            return $"sw-{DateTime.Now:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
        }

        /// <summary>
        /// 把一个本地 WAV 文件复制到 data/switches/&lt;id&gt;/sounds/ 下（带内容哈希去重），
        /// 返回可写入 SwitchPackSounds 的引用类型字符串 "switch:&lt;id&gt;/&lt;fileName&gt;"。
        /// </summary>
        public string ImportWavIntoSwitch(string switchId, string sourceWavPath)
        {
            // Only the id is checked, not whether a custom pack with that id exists, so files can
            // be added to a folder before the pack itself is saved.
            if (string.IsNullOrWhiteSpace(switchId) || _builtIns.ContainsKey(switchId))
                throw new InvalidOperationException("内置轴体不可修改，请新建自定义轴体。");
            if (!File.Exists(sourceWavPath))
                throw new FileNotFoundException("找不到指定的 WAV 文件。", sourceWavPath);

            // WavLoader.LoadFromBytes is called here only as a check; its result is discarded, and
            // any exception it raises stops the import before anything is written.
            var bytes = File.ReadAllBytes(sourceWavPath);
            WavLoader.LoadFromBytes(bytes); // 校验必须是有效 wav

            // The stored name is the sanitized source stem, cut to 28 characters, plus the first
            // 10 hex characters of the SHA-256, e.g. "My Click!.wav" becomes "MyClick_<10
            // hex>.wav".
            var hash = ComputeSha256Hex(bytes, 10);
            var baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourceWavPath));
            if (baseName.Length > 28) baseName = baseName.Substring(0, 28);
            var fileName = baseName + "_" + hash + ".wav";

            var switchDir = SanitizeId(switchId);
            var soundsDir = Path.Combine(SwitchesRootDir, switchDir, "sounds");
            Directory.CreateDirectory(soundsDir);
            var destPath = Path.Combine(soundsDir, fileName);
            // Same stem and same content give the same name, so importing the same file again
            // reuses the existing copy instead of writing a duplicate.
            if (!File.Exists(destPath)) File.WriteAllBytes(destPath, bytes);

            // The library is told about the path even when the file already existed, so it drops
            // any cached version of that path.
            _soundLibrary.InvalidatePath(destPath);
            // The returned reference uses the sanitized folder name, which is exactly what
            // GetSwitchDir resolves later.
            return "switch:" + switchDir + "/" + fileName;
        }

        /// <summary>
        /// 保存一个自定义 Pack 到 data/switches/。
        /// - input.Id 为空时自动分配；
        /// - 若与官方内置 Pack 的 Id 相同，则拒绝（只读）；否则若已存在自定义 Pack 则覆盖。
        /// 返回保存后的 Pack（Clone）。
        /// </summary>
        public SwitchPackConfig SaveCustomSwitch(SwitchPackConfig input)
        {
            // Validation runs before any id is allocated or any file is touched, so a rejected
            // input leaves both disk and cache unchanged.
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (!string.IsNullOrWhiteSpace(input.Id) && _builtIns.ContainsKey(input.Id))
                throw new InvalidOperationException("官方内置轴体为只读，无法覆盖保存。");

            var name = (input.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("请输入自定义轴体名称。");

            input.Sounds = input.Sounds ?? new SwitchPackSounds();
            if (string.IsNullOrWhiteSpace(input.Sounds.NormalDown))
                throw new InvalidOperationException("请为自定义轴体指定按下主音色（可选择已解锁音色或导入本地 WAV）。");

            // An empty id gets a new generated id; any other id is sanitized, and saving under an
            // existing custom id overwrites that pack.
            var switchId = string.IsNullOrWhiteSpace(input.Id) ? AllocateCustomSwitchId() : SanitizeId(input.Id);
            var color = NormalizeHexColor(input.Color);
            // Unknown or missing categories fall back to "linear", since only the three listed
            // values are accepted.
            var category = (input.Category == "linear" || input.Category == "tactile" || input.Category == "special")
                ? input.Category
                : "linear";

            // DeepColor is always derived from the normalized Color; any DeepColor on the input is
            // ignored.
            var sw = new SwitchPackConfig
            {
                Id = switchId,
                Name = name,
                ShortName = string.IsNullOrWhiteSpace(input.ShortName) ? MakeShortName(name) : input.ShortName.Trim(),
                Category = category,
                Tagline = (input.Tagline ?? "").Trim(),
                Color = color,
                DeepColor = DarkenHexColor(color),
                IsBuiltIn = false,
                BuiltInPresetId = null,
                Sounds = new SwitchPackSounds
                {
                    NormalDown = input.Sounds.NormalDown.Trim(),
                    NormalUp = CleanOpt(input.Sounds.NormalUp),
                    ModDown = CleanOpt(input.Sounds.ModDown),
                    ModUp = CleanOpt(input.Sounds.ModUp),
                    BigDown = CleanOpt(input.Sounds.BigDown),
                    BigUp = CleanOpt(input.Sounds.BigUp),
                    EnterDown = CleanOpt(input.Sounds.EnterDown),
                    EnterUp = CleanOpt(input.Sounds.EnterUp),
                    SpaceDown = CleanOpt(input.Sounds.SpaceDown),
                    SpaceUp = CleanOpt(input.Sounds.SpaceUp)
                }
            };

            // The sounds subfolder is created even when empty, so later WAV imports and
            // IsIdenticalCustomSwitch find it.
            var dir = GetSwitchDir(sw.Id);
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(dir, "sounds"));
            File.WriteAllText(Path.Combine(dir, "switch.json"),
                JsonConvert.SerializeObject(sw, Formatting.Indented), Encoding.UTF8);

            // The cache is updated only after the JSON write returns, so a failed write leaves the
            // previous cached pack in place.
            _customs[sw.Id] = sw;
            return sw.Clone();
        }

        /// <summary>删除自定义 Pack（不破坏内置）；文件夹删不掉时保留该 Pack 并返回 false。</summary>
        public bool DeleteCustomSwitch(string switchId)
        {
            // Built-ins and unknown ids return false without touching the disk.
            if (string.IsNullOrWhiteSpace(switchId)) return false;
            if (_builtIns.ContainsKey(switchId)) return false;
            if (!_customs.TryGetValue(switchId, out var removed)) return false;
            // The entry is removed before the folder is deleted and put back if the recursive
            // delete throws, so the cache keeps matching what is left on disk; a folder that is
            // already gone still counts as success.
            _customs.Remove(switchId);
            var dir = GetSwitchDir(switchId);
            if (Directory.Exists(dir))
            {
                try { Directory.Delete(dir, true); } catch { _customs[switchId] = removed; return false; }
            }
            return true;
        }

        #endregion

        #region 轴体音色包（.zip）导出 / 导入（音色分享）

        /// <summary>
        /// 把一个自定义 Pack 及其 WAV 资源按 Pack 级规范化后返回（内部使用）。
        /// </summary>
        public PreparedSwitchArchive PrepareSwitchArchive(SwitchPackConfig sw, IEnumerable<string> extraSwitchSoundRefs = null)
        {
            // Both the archive id and every sound path are rewritten, so the zip holds only
            // "sounds/<name>" references and no machine-specific paths.
            var packId = SanitizeId(sw.Id); // 导出时强制用规范化 Id（保证可预测）

            // Three maps work together: refToFileName caches each reference already handled,
            // hashToFileName lets different references with identical bytes share one file, and
            // wavFiles holds the bytes that will actually be written, keyed by archive file name.
            var hashToFileName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var wavFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var refToFileName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Turns one sound reference into an archive path "sounds/<name>", or null when the
            // reference is blank or the library returns no bytes.
            string Ensure(string soundRef)
            {
                if (string.IsNullOrWhiteSpace(soundRef)) return null;
                var key = soundRef.Trim();
                if (refToFileName.TryGetValue(key, out var existed)) return "sounds/" + existed;

                var bytes = _soundLibrary.ReadSoundBytes(key, null);
                if (bytes == null || bytes.Length == 0) return null;

                // Content is identified by the first 12 hex characters of its SHA-256; two
                // references with the same bytes end up sharing the first name assigned.
                var hash = ComputeSha256Hex(bytes, 12);
                if (hashToFileName.TryGetValue(hash, out var existedBySameHash))
                {
                    refToFileName[key] = existedBySameHash;
                    return "sounds/" + existedBySameHash;
                }

                string baseName;
                // Built-in references keep their pack id in the name so sounds from different
                // built-ins don't clash, e.g. "builtin:blue/normal_down_1.wav" becomes
                // "blue_normal_down_1".
                if (key.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
                {
                    var tail = key.Substring("builtin:".Length).Replace('/', '_').Replace('\\', '_');
                    baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(tail));
                }
                else if (key.StartsWith("switch:", StringComparison.OrdinalIgnoreCase))
                {
                    var tail = key.Substring("switch:".Length);
                    var slash = tail.IndexOf('/');
                    var name = slash >= 0 ? tail.Substring(slash + 1) : tail;
                    baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(name));
                }
                else
                {
                    baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(key));
                }
                if (baseName.Length > 36) baseName = baseName.Substring(0, 36);

                var assignedName = baseName + ".wav";
                // Different content under a name that is already taken gets a 6-hex suffix;
                // because NormalDown is processed first, it keeps the unsuffixed name when two
                // slots clash.
                if (wavFiles.ContainsKey(assignedName))
                    assignedName = baseName + "_" + hash.Substring(0, 6) + ".wav";

                hashToFileName[hash] = assignedName;
                wavFiles[assignedName] = bytes;
                refToFileName[key] = assignedName;
                return "sounds/" + assignedName;
            }

            // 构造一份归档 Pack 配置（不拷贝 IsBuiltIn 标记，避免导出后被下次当成官方）
            var archiveConfig = sw.Clone();
            archiveConfig.Id = packId;
            archiveConfig.IsBuiltIn = false;
            archiveConfig.BuiltInPresetId = null;

            // NormalDown is never left null in the archive; an unreadable main sound becomes an
            // empty string.
            archiveConfig.Sounds.NormalDown = Ensure(archiveConfig.Sounds.NormalDown) ?? "";
            archiveConfig.Sounds.NormalUp = Ensure(archiveConfig.Sounds.NormalUp);
            archiveConfig.Sounds.ModDown = Ensure(archiveConfig.Sounds.ModDown);
            archiveConfig.Sounds.ModUp = Ensure(archiveConfig.Sounds.ModUp);
            archiveConfig.Sounds.BigDown = Ensure(archiveConfig.Sounds.BigDown);
            archiveConfig.Sounds.BigUp = Ensure(archiveConfig.Sounds.BigUp);
            archiveConfig.Sounds.EnterDown = Ensure(archiveConfig.Sounds.EnterDown);
            archiveConfig.Sounds.EnterUp = Ensure(archiveConfig.Sounds.EnterUp);
            archiveConfig.Sounds.SpaceDown = Ensure(archiveConfig.Sounds.SpaceDown);
            archiveConfig.Sounds.SpaceUp = Ensure(archiveConfig.Sounds.SpaceUp);

            // Extra references only add files and refToFileName entries; no slot of the archive
            // config points to them.
            if (extraSwitchSoundRefs != null)
            {
                foreach (var extra in extraSwitchSoundRefs) Ensure(extra);
            }

            return new PreparedSwitchArchive(packId, archiveConfig, wavFiles, refToFileName);
        }

        /// <summary>
        /// 把指定自定义 Pack 导出为 .zip 压缩包。
        /// 结构：根目录包含 switch.json，sounds/ 目录下所有被引用到的 WAV（Pack 级去重）。
        /// 返回导出的 WAV 文件数量。
        /// </summary>
        public int ExportSwitchToZip(string switchId, string zipOutputPath)
        {
            // Unknown ids and built-in packs are both refused; built-ins are already shipped with
            // the program.
            if (!TryGetSwitch(switchId, out var sw))
                throw new InvalidOperationException("找不到指定的自定义轴体。");
            if (sw.IsBuiltIn) throw new InvalidOperationException("官方内置轴体已在软件中内置，仅支持导出自定义轴体。");

            var prepared = PrepareSwitchArchive(sw);

            // ZipFile.Open in Create mode throws when the file already exists, so any previous
            // file at that path is deleted first.
            if (File.Exists(zipOutputPath)) File.Delete(zipOutputPath);

            using (var archive = ZipFile.Open(zipOutputPath, ZipArchiveMode.Create))
            {
                var configEntry = archive.CreateEntry("switch.json", CompressionLevel.Optimal);
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                using (var writer = new StreamWriter(configEntry.Open(), new UTF8Encoding(false)))
                {
                    writer.Write(JsonConvert.SerializeObject(prepared.ArchiveConfig, Formatting.Indented));
                }

                foreach (var kvp in prepared.WavFilesByName)
                {
                    var entry = archive.CreateEntry("sounds/" + kvp.Key, CompressionLevel.Optimal);
                    using (var s = entry.Open())
                    {
                        s.Write(kvp.Value, 0, kvp.Value.Length);
                    }
                }

                // The count covers only distinct WAV files after de-duplication, not the number of
                // filled slots.
                return prepared.WavFilesByName.Count;
            }
        }

        /// <summary>
        /// 导入 .zip 轴体压缩包：校验 switch.json 与引用的 WAV，把它转换为一个"自定义 Pack"落盘。
        /// - ID 冲突且完全相同 → 直接复用现有 Pack（返回 WasReused=true）；
        /// - ID 冲突但内容不同 → 另起新 ID，保证真正合并/区分；
        /// - ID 无冲突 → 直接登记。
        /// </summary>
        public SwitchBundleInstallResult ImportSwitchFromZip(string zipPath)
        {
            if (!File.Exists(zipPath)) throw new FileNotFoundException("找不到指定的轴体压缩包。", zipPath);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Matching on the bare entry name as well lets a pack zipped inside a top-level
                // folder import; the first match wins.
                var configEntry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.Equals("switch.json", StringComparison.OrdinalIgnoreCase)
                    || e.Name.Equals("switch.json", StringComparison.OrdinalIgnoreCase));
                if (configEntry == null) throw new InvalidDataException("压缩包内未找到 switch.json 轴体配置文件。");

                var basePath = "";
                var lastSlash = configEntry.FullName.LastIndexOf('/');
                // Everything before the config's last slash becomes the base, e.g.
                // "MyPack/switch.json" gives "MyPack/", and only entries under that prefix are
                // read.
                if (lastSlash >= 0) basePath = configEntry.FullName.Substring(0, lastSlash + 1);

                SwitchPackConfig incoming;
                using (var reader = new StreamReader(configEntry.Open(), Encoding.UTF8))
                {
                    incoming = JsonConvert.DeserializeObject<SwitchPackConfig>(reader.ReadToEnd())
                               ?? throw new InvalidDataException("switch.json 解析失败。");
                }
                // A nameless pack takes the zip's file name without extension.
                if (string.IsNullOrWhiteSpace(incoming.Name))
                    incoming.Name = Path.GetFileNameWithoutExtension(zipPath);

                var wavFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                long totalUncompressed = 0;
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    if (!entry.FullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue;

                    var relative = entry.FullName.Substring(basePath.Length).Replace('\\', '/');
                    if (!relative.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) continue;
                    // Relative paths containing ".." or a rooted path abort the whole import
                    // instead of being skipped.
                    if (relative.Contains("..") || Path.IsPathRooted(relative))
                        throw new InvalidDataException("轴体压缩包包含非法路径: " + entry.FullName);
                    // The per-file limit of 32 MiB and the running total of 128 MiB both use each
                    // entry's declared uncompressed Length, and are checked before any bytes are
                    // read.
                    if (entry.Length > 32L * 1024 * 1024) throw new InvalidDataException("轴体音频文件过大: " + entry.Name);

                    totalUncompressed += entry.Length;
                    if (totalUncompressed > 128L * 1024 * 1024)
                        throw new InvalidDataException("轴体压缩包解压总大小超过 128MB 限制。");

                    using (var ms = new MemoryStream())
                    {
                        using (var s = entry.Open())
                        {
                            s.CopyTo(ms);
                        }
                        var bytes = ms.ToArray();
                        // Every WAV must load, or the whole import stops before anything is
                        // written to the switches folder.
                        WavLoader.LoadFromBytes(bytes); // 校验 wav 有效
                        // Files are keyed by bare file name, so "sounds/a.wav" and "extra/a.wav"
                        // collide and the entry enumerated later replaces the earlier one.
                        var storedName = Path.GetFileName(relative);
                        if (!string.IsNullOrWhiteSpace(storedName))
                            wavFiles[storedName] = bytes;
                    }
                }

                // Called while the archive is still open; all WAV bytes are already in memory by
                // then.
                return ImportBundledSwitch(incoming, wavFiles);
            }
        }

        /// <summary>
        /// 使用已解析的轴体配置 + WAV 字典直接登记为自定义 Pack（给 .zip 轴体包与音色包共用）。
        /// 若 ID 冲突且内容相同则复用。
        /// </summary>
        public SwitchBundleInstallResult ImportBundledSwitch(SwitchPackConfig incoming, Dictionary<string, byte[]> wavFilesByName, bool allowReuseExisting = true)
        {
            if (incoming == null) throw new ArgumentNullException(nameof(incoming));
            incoming.Sounds = incoming.Sounds ?? new SwitchPackSounds();

            // A built-in id is never reused; a fresh generated id replaces it.
            var candidateId = string.IsNullOrWhiteSpace(incoming.Id) ? AllocateCustomSwitchId() : SanitizeId(incoming.Id);
            if (_builtIns.ContainsKey(candidateId)) candidateId = AllocateCustomSwitchId();

            // 若 ID 已存在自定义 Pack，先判断是否"完全相同"
            if (allowReuseExisting && _customs.TryGetValue(candidateId, out var existing))
            {
                // Reuse returns an identity map because identical content means the stored file
                // names equal the incoming ones; nothing is written.
                if (IsIdenticalCustomSwitch(existing, incoming, wavFilesByName))
                {
                    // 返回映射：压缩包中文件名 -> 实际文件名（相同）
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var k in wavFilesByName.Keys) map[k] = k;
                    return new SwitchBundleInstallResult(existing.Clone(), true, map);
                }
                // Same id with different content gets a new id, so the existing pack stays
                // untouched.
                candidateId = AllocateCustomSwitchId();
            }

            var dir = GetSwitchDir(candidateId);
            var soundsDir = Path.Combine(dir, "sounds");
            Directory.CreateDirectory(soundsDir);

            var fileNameRemap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When allowReuseExisting is false the existing-pack check above is skipped, so a
            // candidateId that already names a custom pack writes into that pack's folder and
            // replaces its cache entry.
            foreach (var kvp in wavFilesByName)
            {
                var bytes = kvp.Value;
                WavLoader.LoadFromBytes(bytes);

                var origName = Path.GetFileName(kvp.Key);
                var stemBase = SanitizeFileName(Path.GetFileNameWithoutExtension(origName));
                // Stems are sanitized and cut to 40 characters; a name already assigned during
                // this import gets the first 6 hex characters of the content hash appended.
                if (stemBase.Length > 40) stemBase = stemBase.Substring(0, 40);
                var assigned = stemBase + ".wav";
                if (fileNameRemap.Values.Contains(assigned, StringComparer.OrdinalIgnoreCase))
                {
                    assigned = stemBase + "_" + ComputeSha256Hex(bytes, 6) + ".wav";
                }

                var destPath = Path.Combine(soundsDir, assigned);
                File.WriteAllBytes(destPath, bytes);
                _soundLibrary.InvalidatePath(destPath);
                // The map is keyed by the original file name, case-insensitive, which is what
                // RemapSwitchSoundRef looks up.
                fileNameRemap[origName] = assigned;
            }

            // 把包内引用映射为落盘后的 "switch:<id>/<fileName>"；内置引用原样保留，未映射的返回 null
            string RemapSwitchSoundRef(string rawRef)
            {
                if (string.IsNullOrWhiteSpace(rawRef)) return null;
                var trimmedRef = rawRef.Trim();
                if (trimmedRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase)) return trimmedRef;

                string refFileName;
                if (trimmedRef.StartsWith("switch:", StringComparison.OrdinalIgnoreCase))
                {
                    var refTail = trimmedRef.Substring("switch:".Length).Replace('\\', '/');
                    var refSlash = refTail.IndexOf('/');
                    // Only the text after the first slash is kept as the file name.
                    refFileName = refSlash >= 0 ? refTail.Substring(refSlash + 1) : refTail;
                }
                else
                {
                    refFileName = Path.GetFileName(trimmedRef.Replace('\\', '/'));
                }

                if (fileNameRemap.TryGetValue(refFileName, out var mappedName))
                    return "switch:" + candidateId + "/" + mappedName;
                return null;
            }

            var normalDown = RemapSwitchSoundRef(incoming.Sounds.NormalDown);
            // When the declared main sound is absent from the archive, the first stored WAV the
            // dictionary enumerates becomes the main sound; with no WAV at all the import fails.
            if (normalDown == null)
            {
                // 兜底：若 NormalDown 未映射，则挑一个可用的 WAV
                var any = fileNameRemap.Values.FirstOrDefault();
                normalDown = any != null ? ("switch:" + candidateId + "/" + any) : "";
            }
            if (string.IsNullOrWhiteSpace(normalDown))
                throw new InvalidDataException("轴体包内缺少有效的按下主音色 WAV 文件。");

            var color = NormalizeHexColor(incoming.Color);
            // Same category whitelist and fallback as SaveCustomSwitch.
            var category = (incoming.Category == "linear" || incoming.Category == "tactile" || incoming.Category == "special")
                ? incoming.Category
                : "linear";
            var displayName = string.IsNullOrWhiteSpace(incoming.Name) ? "导入轴体 " + candidateId : incoming.Name.Trim();

            var saved = new SwitchPackConfig
            {
                Id = candidateId,
                Name = displayName,
                ShortName = string.IsNullOrWhiteSpace(incoming.ShortName) ? MakeShortName(displayName) : incoming.ShortName.Trim(),
                Category = category,
                Tagline = (incoming.Tagline ?? "").Trim(),
                Color = color,
                DeepColor = DarkenHexColor(color),
                IsBuiltIn = false,
                BuiltInPresetId = null,
                Sounds = new SwitchPackSounds
                {
                    NormalDown = normalDown,
                    NormalUp = RemapSwitchSoundRef(incoming.Sounds.NormalUp),
                    ModDown = RemapSwitchSoundRef(incoming.Sounds.ModDown),
                    ModUp = RemapSwitchSoundRef(incoming.Sounds.ModUp),
                    BigDown = RemapSwitchSoundRef(incoming.Sounds.BigDown),
                    BigUp = RemapSwitchSoundRef(incoming.Sounds.BigUp),
                    EnterDown = RemapSwitchSoundRef(incoming.Sounds.EnterDown),
                    EnterUp = RemapSwitchSoundRef(incoming.Sounds.EnterUp),
                    SpaceDown = RemapSwitchSoundRef(incoming.Sounds.SpaceDown),
                    SpaceUp = RemapSwitchSoundRef(incoming.Sounds.SpaceUp)
                }
            };

            // The config is written after all WAVs, so a pack folder that gets a switch.json
            // already contains every file it references.
            File.WriteAllText(Path.Combine(dir, "switch.json"),
                JsonConvert.SerializeObject(saved, Formatting.Indented), Encoding.UTF8);
            _customs[saved.Id] = saved;

            // WasReused is false here, and the remap lets callers translate archive names into
            // stored names.
            return new SwitchBundleInstallResult(saved.Clone(), false, fileNameRemap);
        }

        /// <summary>
        /// Treats two packs as the same when trimmed names match ignoring case, normalized colors
        /// match and categories match, and every incoming WAV has a file with that name in the
        /// existing sounds folder with equal length and equal 16-hex SHA-256 prefix. Slot
        /// references and local files with no incoming counterpart are not compared.
        /// </summary>
        private bool IsIdenticalCustomSwitch(SwitchPackConfig existing, SwitchPackConfig incoming, Dictionary<string, byte[]> incomingWavs)
        {
            if (!string.Equals(existing.Name.Trim(), (incoming.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(NormalizeHexColor(existing.Color), NormalizeHexColor(incoming.Color), StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(existing.Category, incoming.Category, StringComparison.OrdinalIgnoreCase)) return false;

            var soundsDir = Path.Combine(GetSwitchDir(existing.Id), "sounds");
            // Without a sounds folder the packs only match when nothing is being imported.
            if (!Directory.Exists(soundsDir)) return incomingWavs.Count == 0;

            foreach (var kvp in incomingWavs)
            {
                var path = Path.Combine(soundsDir, Path.GetFileName(kvp.Key));
                if (!File.Exists(path)) return false;
                var localBytes = File.ReadAllBytes(path);
                // The length check runs first so that mismatched files are rejected without
                // hashing.
                if (localBytes.Length != kvp.Value.Length) return false;
                if (!string.Equals(ComputeSha256Hex(localBytes, 16), ComputeSha256Hex(kvp.Value, 16), StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// 取 Pack 中某个按键角色对应的音色引用。
        /// 当一个 slot 缺失时按降级规则回退：按下回退到 NormalDown，抬起回退到 NormalUp。
        /// </summary>
        public static string ResolveSoundForRole(SwitchPackConfig sw, string role, bool isDown)
        {
            // Down chains: space and enter try their own slot, then Big, then Normal; big and mod
            // try their own slot, then Normal. Up mirrors this with the Up slots. Example: a pack
            // with only NormalDown and BigDown asked for "enter" down returns BigDown. Roles are
            // matched case-sensitively, and an unknown role gets the Normal slot, which for Up may
            // be null.
            var s = sw.Sounds;
            if (isDown)
            {
                switch (role)
                {
                    case "space":  return s.SpaceDown ?? s.BigDown ?? s.NormalDown;
                    case "enter":  return s.EnterDown ?? s.BigDown ?? s.NormalDown;
                    case "big":    return s.BigDown ?? s.NormalDown;
                    case "mod":    return s.ModDown ?? s.NormalDown;
                    default:       return s.NormalDown;
                }
            }
            switch (role)
            {
                case "space":  return s.SpaceUp ?? s.BigUp ?? s.NormalUp;
                case "enter":  return s.EnterUp ?? s.BigUp ?? s.NormalUp;
                case "big":    return s.BigUp ?? s.NormalUp;
                case "mod":    return s.ModUp ?? s.NormalUp;
                default:       return s.NormalUp;
            }
        }

        #endregion

        #region 工具

        /// <summary>
        /// Turns blank optional values into null so the fallback chains work.
        /// </summary>
        private static string CleanOpt(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Takes the first piece when splitting on space, '·', '-' or '_', limited to 4 characters,
        /// e.g. "Typewriter Brass" gives "Type"; a name made only of separators yields an empty
        /// array, so the whole name is used instead.
        /// </summary>
        private static string MakeShortName(string name)
        {
            var parts = name.Split(new[] { ' ', '·', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            var first = parts.FirstOrDefault() ?? name;
            return first.Length <= 4 ? first : first.Substring(0, 4);
        }

        /// <summary>
        /// Accepts six hex digits with or without '#', in lower case, e.g. "3B82F6" becomes
        /// "#3b82f6"; blank values, shorthand such as "#fff" and anything else not matching fall
        /// back to the fixed default.
        /// </summary>
        private static string NormalizeHexColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return "#2dd4bf";
            var h = hex.Trim();
            if (!h.StartsWith("#")) h = "#" + h;
            if (h.Length == 7 && h.Skip(1).All(ch => Uri.IsHexDigit(ch))) return h.ToLowerInvariant();
            return "#2dd4bf";
        }

        /// <summary>
        /// Multiplies each channel by 0.42 and truncates, e.g. "#ffffff" gives 255 × 0.42 = 107.1,
        /// truncated to 107 = 0x6b, so "#6b6b6b"; invalid input darkens the default color.
        /// </summary>
        private static string DarkenHexColor(string hex)
        {
            var h = NormalizeHexColor(hex);
            var r = Convert.ToInt32(h.Substring(1, 2), 16);
            var g = Convert.ToInt32(h.Substring(3, 2), 16);
            var b = Convert.ToInt32(h.Substring(5, 2), 16);
            int dr = (int)(r * 0.42), dg = (int)(g * 0.42), db = (int)(b * 0.42);
            return $"#{dr:x2}{dg:x2}{db:x2}";
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' only; char.IsLetterOrDigit also accepts non-Latin
        /// letters. Input with none of these becomes "sw-custom", so different unusual ids can
        /// share that folder.
        /// </summary>
        private static string SanitizeId(string id)
        {
            var sb = new StringBuilder(id.Length);
            foreach (var ch in id)
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
            return sb.Length > 0 ? sb.ToString() : "sw-custom";
        }

        /// <summary>
        /// Same filter as SanitizeId, but dots are dropped too, so callers pass stems and add
        /// ".wav" themselves, e.g. "my click.v2" becomes "myclickv2"; an empty result becomes
        /// "sample".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
            return sb.Length > 0 ? sb.ToString() : "sample";
        }

        /// <summary>
        /// Lowercase hex of the SHA-256, cut after the requested length; each byte adds two
        /// characters, so 10 uses the first 5 bytes and an odd count rounds up to the next even
        /// length.
        /// </summary>
        private static string ComputeSha256Hex(byte[] bytes, int hexChars)
        {
            using (var sha = SHA256.Create())
            {
                var hashBytes = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hexChars);
                for (int i = 0; i < hashBytes.Length && sb.Length < hexChars; i++)
                    sb.Append(hashBytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        #endregion
    }
}
