/*
 * Describes one built-in sound as a record compared by value.
 */
namespace FenroRio.Models;

public sealed record BuiltInSoundInfo(string RefId, string PackId, string PackName, string Label, string Phase);
