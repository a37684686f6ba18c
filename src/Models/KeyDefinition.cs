/*
 * Record of one on-screen key's labels, layout position and size, zone, role, pan and key codes.
 */
namespace FenroRio.Models;

public sealed record KeyDefinition(
    string Id,
    string Label,
    string SubLabel,
    string Section,
    int Row,
    double WidthU,
    double HeightU,
    string Zone,
    string Role,
    float Pan,
    ushort ScanCode,
    bool IsE0,
    int VKey);
