/*
 * Maps sound references to decoded audio for the typing sounds. At construction it indexes the
 * assembly's embedded .wav resources into folder/file keys and builds a fixed catalogue of
 * built-in theme sounds. A builtin: reference resolves to an embedded resource or a file under
 * Assets/Sounds, a switch: reference resolves to a file in a pack's sounds folder under
 * CustomSwitchesRootDir, and any other reference resolves relative to the caller's preset
 * directory. GetClip decodes through WavLoader into a shared concurrent cache; PreloadPreset fills
 * that cache, and InvalidatePath and ClearCustomCache remove disk-loaded entries from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FenroRio.Audio;
using FenroRio.Models;

namespace FenroRio.Services
{
    /// <summary>
    /// 音效库服务：全中文命名音效库路由、WAV 元数据加载缓存，并支持定位「我的切换」自定义库文件（向下兼容）
    /// </summary>
    public sealed class SoundLibraryService
    {
        /// <summary>
        /// Manifest resource names under this prefix count as sound files, and the dot-separated
        /// segment right after it becomes the theme folder.
        /// </summary>
        private const string EmbeddedPrefix = "FenroRio.Assets.Sounds.";
        private readonly Assembly _assembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Maps case-insensitive 'folder/file.wav' keys to full manifest resource names; it is
        /// filled once in the constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<string, string> _embeddedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Embedded clips are keyed 'res:' plus the resource name and disk clips by their full
        /// path, which lets ClearCustomCache tell them apart by prefix.
        /// </summary>
        private readonly ConcurrentDictionary<string, AudioClip> _clipCache = new ConcurrentDictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        public string BuiltInSoundsDir { get; }
        /// <summary>
        /// Read on every switch: resolution, so a new value applies to the next lookup; clips
        /// already cached under old paths stay until they are evicted.
        /// </summary>
        public string CustomSwitchesRootDir { get; set; }

        public IReadOnlyList<BuiltInSoundInfo> BuiltInSounds { get; }

        public SoundLibraryService(string baseDir, string customSwitchesRootDir = null)
        {
            // ReadSoundBytes checks this folder before embedded resources, while GetClip tries
            // embedded resources first.
            BuiltInSoundsDir = Path.Combine(baseDir, "Assets", "Sounds");
            CustomSwitchesRootDir = customSwitchesRootDir;
            // Indexing must run before any lookup, because ResolveEmbeddedResourceName reads only
            // this map.
            IndexEmbeddedSounds();
            BuiltInSounds = BuildRegistry();
        }

        private void IndexEmbeddedSounds()
        {
            var names = _assembly.GetManifestResourceNames();
            foreach (var name in names)
            {
                if (name.StartsWith(EmbeddedPrefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                {
                    // For example 'FenroRio.Assets.Sounds.red.normal_down_1.wav' leaves
                    // 'red.normal_down_1.wav'; splitting at the first dot gives the key
                    // 'red/normal_down_1.wav', which matches the path part of
                    // 'builtin:red/normal_down_1.wav'.
                    var relative = name.Substring(EmbeddedPrefix.Length);
                    var dot = relative.IndexOf('.');
                    // Skips a remainder that starts with a dot, which would give an empty folder.
                    if (dot <= 0) continue;
                    var folder = relative.Substring(0, dot);
                    var tail = relative.Substring(dot + 1);
                    var key = folder + "/" + tail;
                    // A later resource with the same case-insensitive key overwrites an earlier
                    // one.
                    _embeddedMap[key] = name;
                }
            }
        }

        /// <summary>
        /// Builds the catalogue from the theme table alone, without checking that any resource or
        /// file exists; each entry's first argument is the builtin: reference used by the lookup
        /// methods.
        /// </summary>
        private static IReadOnlyList<BuiltInSoundInfo> BuildRegistry()
        {
            var themes = new[]
            {
                ("mahjong", "麻将音 · 石子客制化", "大回车按下"),
                ("raindrop", "雨滴音 · 奶油水润", "大回车按下"),
                ("blue", "青轴音 · 脆爽段落", "大回车按下"),
                ("jade", "翡翠轴 · 强脆扭簧", "大回车强脆按下"),
                ("holypanda", "圣熊猫 · 饱满大段落", "大回车按下"),
                ("brown", "茶轴音 · 办公微段落", "大回车按下"),
                ("red", "红轴音 · 静音绵密", "大回车按下"),
                ("silver", "银轴音 · 极速电竞", "大回车极速按下"),
                ("black", "黑轴音 · 沉稳重压", "大回车重压按下"),
                ("topre", "静电容 · HHKB噗噗音", "大回车按下"),
                ("typewriter", "复古打字机 · 机械黄铜", "回车黄铜叮当铃"),
                ("muyu", "木鱼音 · 功德禅意", "大木鱼回车"),
                ("ceramic", "青瓷音 · 陶瓷键帽", "青瓷回车余韵"),
                ("silent", "静音冰晶 · 深夜软弹", "静音大回车"),
                ("buckling", "屈蹲弹簧 · Model M", "金属弹片回车"),
                ("bamboo", "竹韵音 · 翠竹空鸣", "竹节大回车"),
                ("kalimba", "卡林巴 · 拇指八音", "卡林巴双音回车"),
                ("chiptune", "像素芯片 · 8-Bit 掌机", "8-Bit 金币回车"),
                ("milk_yellow", "奶黄轴 · 闷响石子", "奶黄闷响大回车"),
                ("oil_king", "黑金油王 · 深沉低炮", "油王低沉大回车"),
                ("cream", "冰淇淋 · 全POM脆滑", "全POM脆滑回车"),
                ("tangerine", "金橘轴 · UHMWPE清响", "金橘清亮大回车"),
                ("alpaca", "羊驼轴 · JWK均衡脆", "羊驼均衡大回车"),
                ("ink_black", "黑墨水 · 透壳凝脂", "墨水凝脂大回车"),
                ("matcha", "抹茶拿铁 · 奶油软绵", "抹茶奶油大回车"),
                ("quartz", "粉晶石英 · 玻璃透亮", "粉晶清脆大回车"),
                ("lavender", "薰衣草 · 尼龙哑光", "尼龙哑光大回车"),
                ("rosewood", "花梨木 · 实木腔体", "花梨实木大回车"),
                ("magnetic", "磁玉轴 · Hall极净", "磁轴极净大回车"),
                ("gold_pink", "金粉轴 · 轻盈码字", "金粉轻柔大回车"),
                ("flame_red", "烈焰红 · 集中脆麻", "烈焰集中大回车"),
                ("alu_cnc", "铝坨坨 · 金属共鸣", "铝壳清亮大回车"),
                ("peach_silent", "水蜜桃 · 静音微弹", "水蜜桃静音回车"),
                ("ivory", "象牙白 · 厚PBT沉韵", "厚PBT沉韵回车"),
                ("obsidian_lin", "黑曜石 · 脆硬HIFI", "黑曜石脆响回车"),
                ("boba_u4t", "U4T 奶茶 · 提前大段", "U4T厚实大回车"),
                ("boba_u4", "U4 静音茶 · 消音段落", "静音茶克制回车"),
                ("zealios", "紫罗兰 V2 · 水晶强段", "紫轴锐利大回车"),
                ("kiwi", "奇异果 · 翠绿脆段", "奇异果脆响回车"),
                ("box_navy", "厚海蓝 · 重磅扭簧", "厚海蓝炸裂回车"),
                ("box_white", "白枭轴 · 轻脆扭簧", "白枭轻脆大回车"),
                ("mx_green", "重青绿 · 重手强青", "重青强咔哒回车"),
                ("mx_clear", "白轴 · 重阻尼大茶", "重阻尼大回车"),
                ("amber_alps", "琥珀 Alps · 复古弹片", "Alps金属弹片回车"),
                ("blueberry", "蓝莓轴 · 双阶长段", "双阶长段落回车"),
                ("sunflower", "向日葵 · POM脆段", "向日葵脆段回车"),
                ("gong", "铜锣戏韵 · 金石清鸣", "金石余韵小铜锣"),
                ("rainstick", "雨棍沙铃 · 颗粒潮汐", "雨棍颗粒潮汐回车")
            };

            // Each theme yields exactly 14 entries (six normal-key variants, then modifier,
            // big-key, Enter and Space down/up), so 48 themes give 672 and the capacity is exact.
            var list = new List<BuiltInSoundInfo>(themes.Length * 14);
            foreach (var (folder, label, enterDesc) in themes)
            {
                // Only the text before the first space is kept, so 'U4T 奶茶 · 提前大段' yields just
                // 'U4T'.
                var brand = label.Split(' ')[0]; // 取厂商/轴体前缀，如 "奶黄轴 · 闷响..." -> "奶黄轴"

                // 普通键按下变体 1~3
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/normal_down_1.wav", folder, label, brand + " · 普通键按下 (标准)", "down"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/normal_down_2.wav", folder, label, brand + " · 普通键按下 (偏低变体)", "down"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/normal_down_3.wav", folder, label, brand + " · 普通键按下 (偏亮变体)", "down"));

                // 普通键抬起变体 1~3
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/normal_up_1.wav", folder, label, brand + " · 普通键抬起 (标准)", "up"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/normal_up_2.wav", folder, label, brand + " · 普通键抬起 (偏低变体)", "up"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/normal_up_3.wav", folder, label, brand + " · 普通键抬起 (偏亮变体)", "up"));

                // 修饰键
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/mod_down.wav", folder, label, brand + " · 修饰键按下 (Ctrl/Alt/Tab)", "down"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/mod_up.wav", folder, label, brand + " · 修饰键抬起", "up"));

                // 大键
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/big_down.wav", folder, label, brand + " · 大键按下 (Shift/退格)", "down"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/big_up.wav", folder, label, brand + " · 大键抬起", "up"));

                // 回车
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/enter_down.wav", folder, label, brand + " · " + enterDesc, "down"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/enter_up.wav", folder, label, brand + " · 回车键抬起", "up"));

                // 空格
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/space_down.wav", folder, label, brand + " · 空格键按下", "down"));
                list.Add(new BuiltInSoundInfo("builtin:" + folder + "/space_up.wav", folder, label, brand + " · 空格键抬起", "up"));
            }
            return list;
        }

        /// <summary>解析内置音效的嵌入资源名，兼容旧名：normal_down.wav -> normal_down_1.wav</summary>
        private string ResolveEmbeddedResourceName(string soundRef)
        {
            // Only builtin: references can have embedded copies; every other scheme returns null
            // here.
            if (!soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
                return null;

            // Backslashes become forward slashes to match the key form built by
            // IndexEmbeddedSounds.
            var pathPart = soundRef.Substring("builtin:".Length).Replace('\\', '/');
            if (_embeddedMap.TryGetValue(pathPart, out var name))
                return name;

            // 旧版引用向下兼容
            if (pathPart.EndsWith("normal_down.wav", StringComparison.OrdinalIgnoreCase))
            {
                // A legacy unnumbered name maps to variant 1: 'red/normal_down.wav' drops '.wav'
                // and becomes 'red/normal_down_1.wav'.
                var variant1 = pathPart.Substring(0, pathPart.Length - 4) + "_1.wav";
                if (_embeddedMap.TryGetValue(variant1, out name))
                    return name;
            }
            else if (pathPart.EndsWith("normal_up.wav", StringComparison.OrdinalIgnoreCase))
            {
                var variant1 = pathPart.Substring(0, pathPart.Length - 4) + "_1.wav";
                if (_embeddedMap.TryGetValue(variant1, out name))
                    return name;
            }

            return null;
        }

        /// <summary>
        /// 解析音效引用到本地磁盘路径。
        /// builtin: → 解析物理磁盘文件 (磁盘上不存在则返回 null)
        /// switch: → "type/file.wav" 相对 CustomSwitchesRootDir（向下兼容旧格式）
        /// 其他 → relative to presetDir（向下兼容旧预设）
        /// </summary>
        public string ResolveFilePath(string soundRef, string presetDir)
        {
            // Null or blank references resolve to null rather than throwing.
            if (string.IsNullOrWhiteSpace(soundRef)) return null;

            if (soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
            {
                var rel = soundRef.Substring("builtin:".Length).Replace('/', Path.DirectorySeparatorChar);
                // Both paths are normalized before the prefix test so '..' segments are collapsed
                // first; the root ends in a separator, so a result outside the built-in folder,
                // including a sibling folder whose name starts the same, yields null.
                var disk = Path.GetFullPath(Path.Combine(BuiltInSoundsDir, rel));
                var root = Path.GetFullPath(BuiltInSoundsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!disk.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // 路径遍历攻击：禁止读取内置目录之外的文件
                    return null;
                }
                // A missing disk file returns null even when an embedded copy exists; SoundExists,
                // ReadSoundBytes and GetClip check the embedded map separately.
                if (File.Exists(disk))
                    return disk;

                // 旧版引用向下兼容
                if (rel.EndsWith("normal_down.wav", StringComparison.OrdinalIgnoreCase))
                {
                    // Same legacy rewrite as the embedded lookup, with the containment test
                    // repeated on the rewritten path.
                    var variant1 = Path.GetFullPath(Path.Combine(BuiltInSoundsDir, rel.Substring(0, rel.Length - 4) + "_1.wav"));
                    if (variant1.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(variant1))
                        return variant1;
                }
                else if (rel.EndsWith("normal_up.wav", StringComparison.OrdinalIgnoreCase))
                {
                    var variant1 = Path.GetFullPath(Path.Combine(BuiltInSoundsDir, rel.Substring(0, rel.Length - 4) + "_1.wav"));
                    if (variant1.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(variant1))
                        return variant1;
                }
                return null;
            }

            // 新格式："switch:{定制包名}/{声音文件相对路径}" （并向下兼容："switch:{包名}/{声音文件名}"）
            if (soundRef.StartsWith("switch:", StringComparison.OrdinalIgnoreCase))
            {
                // Without a configured pack root no switch: reference can resolve.
                if (string.IsNullOrWhiteSpace(CustomSwitchesRootDir)) return null;
                var rest = soundRef.Substring("switch:".Length).Replace('\\', '/');
                var slash = rest.IndexOf('/');
                // Requires a non-empty pack ID and a non-empty remainder, so 'switch:/a.wav' and
                // 'switch:pack/' both return null.
                if (slash <= 0 || slash >= rest.Length - 1) return null;
                var packId = rest.Substring(0, slash);
                var refName = rest.Substring(slash + 1);
                
                // 锁定在该定制包的 sounds 目录下，切断任何外部路径遍历可能
                var root = Path.GetFullPath(CustomSwitchesRootDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var packSounds = Path.GetFullPath(Path.Combine(root, packId, "sounds")) + Path.DirectorySeparatorChar;
                // For 'switch:mypack/click.wav' this is {root}/mypack/sounds/click.wav; the
                // remainder may hold further slashes for subfolders, but may not leave that
                // sounds folder.
                var disk = Path.GetFullPath(Path.Combine(packSounds, refName));
                if (!packSounds.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !disk.StartsWith(packSounds, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // 定制包声音文件丢失则返回 null (不回退到内置静音)
                if (!File.Exists(disk))
                {
                    return null;
                }
                return disk;
            }

            // 向下兼容旧预设音效引用解析
            if (!string.IsNullOrWhiteSpace(presetDir))
            {
                // Any other reference, including one with an unknown scheme, is treated as a path
                // relative to presetDir.
                var rel = soundRef.Replace('/', Path.DirectorySeparatorChar);
                var disk = Path.GetFullPath(Path.Combine(presetDir, rel));
                var root = Path.GetFullPath(presetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!disk.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // 路径遍历攻击：禁止越出预设目录
                    return null;
                }
                if (!File.Exists(disk)) return null;
                return disk;
            }

            // Reached only when presetDir is blank for a reference with neither scheme.
            return null;
        }

        public bool SoundExists(string soundRef, string presetDir)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return false;
            // The embedded lookup comes first so built-in sounds count as present even when no
            // Assets/Sounds folder exists on disk.
            if (soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase) && ResolveEmbeddedResourceName(soundRef) != null)
                return true;
            return ResolveFilePath(soundRef, presetDir) != null;
        }

        /// <summary>
        /// 读取音效原始字节数组。
        /// 优先从磁盘文件读，回退到内嵌资源。
        /// </summary>
        public byte[] ReadSoundBytes(string soundRef, string presetDir = null)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return null;

            // 1. 先试磁盘文件
            var filePath = ResolveFilePath(soundRef, presetDir);
            // Disk copies win over embedded ones here, the reverse of GetClip's order; errors from
            // File.ReadAllBytes are not caught and reach the caller.
            if (filePath != null && File.Exists(filePath))
                return File.ReadAllBytes(filePath);

            // 2. 回退内嵌资源
            var resName = ResolveEmbeddedResourceName(soundRef);
            if (resName != null)
            {
                using (var stream = _assembly.GetManifestResourceStream(resName))
                {
                    if (stream != null)
                    {
                        // Capacity is preset from the resource length so the copy needs no
                        // regrowth.
                        using (var ms = new MemoryStream((int)stream.Length))
                        {
                            stream.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }

            // Null when neither a disk file nor an embedded resource was found.
            return null;
        }

        public AudioClip GetClip(string soundRef, string presetDir = null)
        {
            if (string.IsNullOrWhiteSpace(soundRef)) return null;

            // 优先解析嵌入资源 (不落磁盘)
            if (soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
            {
                // Embedded resources are decoded straight from the manifest stream and take
                // priority over a disk file for the same reference.
                var resName = ResolveEmbeddedResourceName(soundRef);
                if (resName != null)
                {
                    var cacheKey = "res:" + resName;
                    // A cache hit returns the same clip instance to every caller.
                    if (_clipCache.TryGetValue(cacheKey, out var embeddedClip)) return embeddedClip;

                    // Any exception while decoding is swallowed and control falls through to the
                    // disk lookup below, as it does for a null stream.
                    try
                    {
                        using (var stream = _assembly.GetManifestResourceStream(resName))
                        {
                            if (stream != null)
                            {
                                var loadedRes = WavLoader.LoadFromStream(stream);
                                _clipCache[cacheKey] = loadedRes;
                                return loadedRes;
                            }
                        }
                    }
                    catch { /* 忽略 I/O 异常，继续向后兼容路径 */ }
                }
            }

            // 兼容旧路径解析后的磁盘文件
            var filePath = ResolveFilePath(soundRef, presetDir);
            // For builtin: references this point is reached only when no embedded resource was
            // indexed or loading it failed.
            if (filePath == null) return null;
            
            // Disk clips are keyed by the normalized full path that ResolveFilePath returns, which
            // is the same form InvalidatePath recomputes.
            if (_clipCache.TryGetValue(filePath, out var clip)) return clip;

            try
            {
                var loaded = WavLoader.LoadFromFile(filePath);
                _clipCache[filePath] = loaded;
                return loaded;
            }
            catch
            {
                // Decode failures return null and cache nothing, so the next call tries the file
                // again.
                return null;
            }
        }

        public void PreloadPreset(PresetConfig preset, string presetDir)
        {
            // The case-insensitive set means a reference repeated across keys is loaded once.
            var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void add(string soundRef)
            {
                if (string.IsNullOrWhiteSpace(soundRef)) return;
                refs.Add(soundRef);
                
                // 如果是内置音频 normal_down_1.wav / normal_up_1.wav，自动将变体 2/3 纳入预加载缓存！
                if (soundRef.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase) && soundRef.EndsWith("_1.wav", StringComparison.OrdinalIgnoreCase))
                {
                    // 'builtin:red/normal_down_1.wav' gives the base 'builtin:red/normal_down' and
                    // adds the _2 and _3 names; legacy names without _1 add no variants, and
                    // variants that don't exist just load as null.
                    var baseName = soundRef.Substring(0, soundRef.Length - "_1.wav".Length);
                    refs.Add(baseName + "_2.wav");
                    refs.Add(baseName + "_3.wav");
                }
            }
            // Covers the global defaults and each key's down and up sounds; preset, Global and
            // Keys are used without null checks.
            add(preset.Global.DefaultDownSound);
            add(preset.Global.DefaultUpSound);
            foreach (var o in preset.Keys.Values)
            {
                add(o.Down.Sound);
                add(o.Up.Sound);
            }
            // The results are discarded; these calls only fill the clip cache.
            foreach (var r in refs) GetClip(r, presetDir);
        }

        public void InvalidatePath(string fullPath)
        {
            // The path is normalized to match disk cache keys, so embedded 'res:' entries are
            // never removed here.
            _clipCache.TryRemove(Path.GetFullPath(fullPath), out _);
        }

        public void ClearCustomCache()
        {
            // Keys are copied to a list first so entries can be removed while iterating.
            var keys = _clipCache.Keys.ToList();
            foreach (var k in keys)
            {
                // Evicts every disk-loaded clip, including built-in sounds read from Assets/Sounds
                // and preset files, and keeps only the embedded ones.
                if (!k.StartsWith("res:", StringComparison.OrdinalIgnoreCase))
                {
                    _clipCache.TryRemove(k, out _);
                }
            }
        }
    }
}
