/*
 * Two positional records carry the outcome of a preset export or import as counts plus a list of
 * switch set names.
 */
using FenroRio.Models;
using System.Collections.Generic;

namespace FenroRio.Services
{
    public sealed record PresetExportResult(int BundledSwitchCount, IReadOnlyList<string> BundledSwitchNames, int TotalWavCount);

    /// <summary>
    /// Reused switch sets appear here only as a count, with no list of names.
    /// </summary>
    public sealed record PresetImportResult(
        PresetConfig Preset,
        int InstalledSwitchCount,
        int ReusedSwitchCount,
        IReadOnlyList<string> InstalledSwitchNames);
}
