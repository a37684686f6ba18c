using System.Collections.Generic;
using FenroRio.Models;

namespace FenroRio.Services
{
    /// <summary>单次定制包安装结果</summary>
    public sealed record SwitchBundleInstallResult(
        SwitchPackConfig Switch,
        bool WasReused,
        Dictionary<string, string> FileNameRemap
    );

    /// <summary>已读入内存、准备写盘的压缩包解析结果</summary>
    public sealed record PreparedSwitchArchive(
        string SafeSwitchId,
        SwitchPackConfig ArchiveConfig,
        Dictionary<string, byte[]> WavFilesByName,
        Dictionary<string, string> OriginalRefToFileName
    );
}
