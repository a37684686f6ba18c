using System.Collections.Generic;

namespace FenroRio.Models;

/// <summary>
///     测试按键预览条目：某个 keycap 的按下/抬起应播放哪款成品轴。
/// </summary>
public sealed record PresetTesterKey(
    string KeyId,
    string DownPack,
    string UpPack);

/// <summary>
///     单个按键区间的一种 (downPack, upPack) 组合。
/// </summary>
public sealed record PresetZoneCombo(string DownPack, string UpPack);

/// <summary>
///     单个按键区间（zone）的全部可用 (down,up) 组合。
/// </summary>
public sealed record PresetZoneSpec(
    string ZoneLabel,
    IReadOnlyList<PresetZoneCombo> Combos);

/// <summary>
///     预设摘要。
/// </summary>
public sealed record PresetSummary(
    string Id,
    string Name,
    string Author,
    string Description,
    bool IsBuiltIn,
    string Category,
    int CustomizedKeyCount,
    IReadOnlyList<string> PreviewPacks,
    IReadOnlyList<PresetTesterKey> TesterKeys,
    IReadOnlyList<string> RequiredPacks,
    IReadOnlyList<PresetZoneSpec> ZoneSpecs);
