/*
 * Role of a ZIP package as PresetService.DetectZipPackageKind classifies it: a preset package
 * holds preset.json, a switch package holds switch.json, and anything else is Unknown.
 */
namespace FenroRio.Services;

public enum ZipPackageKind
{
    Unknown,
    Preset,
    Switch
}
