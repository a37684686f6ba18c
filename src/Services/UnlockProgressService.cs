/*
 * Tracks typing progress for sound-pack unlocking and keeps it in progress.json inside the given
 * data folder. The constructor loads and clamps the file. RecordRealTypedKey counts keystrokes and
 * turns tier progress into credits, and TryUnlockPacks spends one credit per locked pack. All
 * mutable state sits behind one lock, and the private methods ending in Locked expect the caller
 * to hold it already. Writes are batched: a save happens on a new credit, on an unlock, after 20
 * unsaved keystrokes, or when a keystroke arrives 5 seconds after the last write, and Flush writes
 * whatever remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FenroRio.Services
{
    /// <summary>
    /// Shape read from and written to progress.json; Load clamps or filters every value it reads,
    /// so negative or out-of-range numbers do not survive a reload.
    /// </summary>
    public sealed class ProgressData
    {
        [JsonProperty("totalTypedKeystrokes")]
        public long TotalTypedKeystrokes { get; set; }

        [JsonProperty("earnedUnlockCredits")]
        public int EarnedUnlockCredits { get; set; }

        [JsonProperty("availableUnlockCredits")]
        public int AvailableUnlockCredits { get; set; }

        [JsonProperty("keystrokesIntoCurrentTier")]
        public long KeystrokesIntoCurrentTier { get; set; }

        [JsonProperty("unlockedPacks")]
        public List<string> UnlockedPacks { get; set; } = new();
    }

    /// <summary>
    /// View built by GetSnapshot: the stored counters plus derived values such as the current tier
    /// target and whether all credits or all packs are done.
    /// </summary>
    public sealed class ProgressSnapshot
    {
        [JsonProperty("totalTypedKeystrokes")]
        public long TotalTypedKeystrokes { get; set; }

        [JsonProperty("earnedUnlockCredits")]
        public int EarnedUnlockCredits { get; set; }

        [JsonProperty("availableUnlockCredits")]
        public int AvailableUnlockCredits { get; set; }

        [JsonProperty("keystrokesIntoCurrentTier")]
        public long KeystrokesIntoCurrentTier { get; set; }

        [JsonProperty("currentTierTarget")]
        public long CurrentTierTarget { get; set; }

        [JsonProperty("unlockedExtraCount")]
        public int UnlockedExtraCount { get; set; }

        [JsonProperty("totalLockableCount")]
        public int TotalLockableCount { get; set; }

        [JsonProperty("allUnlocked")]
        public bool AllUnlocked { get; set; }

        [JsonProperty("allCreditsEarned")]
        public bool AllCreditsEarned { get; set; }

        [JsonProperty("unlockedPacks")]
        public List<string> UnlockedPacks { get; set; } = new();

        [JsonProperty("tierCosts")]
        public long[] TierCosts { get; set; } = Array.Empty<long>();
    }

    public sealed class UnlockProgressService
    {
        /// <summary>
        /// Load adds these before reading the file, so they stay unlocked even when the file omits
        /// them.
        /// </summary>
        public static readonly string[] StarterPacks = { "blue", "brown", "red", "black" };

        /// <summary>
        /// Each entry costs one credit to unlock, and the array length caps how many credits can
        /// ever be earned.
        /// </summary>
        public static readonly string[] LockablePacks =
        {
            "silver", "mahjong", "raindrop", "ceramic", "silent", "milk_yellow", "oil_king",
            "cream", "tangerine", "alpaca", "ink_black", "matcha", "quartz", "lavender", "rosewood",
            "magnetic", "gold_pink", "flame_red", "alu_cnc", "peach_silent", "ivory", "obsidian_lin",
            "jade", "holypanda", "buckling", "boba_u4t", "boba_u4", "zealios", "kiwi", "box_navy",
            "box_white", "mx_green", "mx_clear", "amber_alps", "blueberry", "sunflower", "topre",
            "typewriter", "muyu", "bamboo", "kalimba", "chiptune", "gong", "rainstick"
        };

        /// <summary>
        /// Keystrokes needed for each successive credit; every credit after the sixth costs the
        /// last value, so earning all credits takes 31,500 plus 38 × 16,000, which is 639,500
        /// keystrokes.
        /// </summary>
        public static readonly long[] UnlockTierCosts =
        {
            500, 1000, 2000, 4000, 8000, 16000
        };

        /// <summary>
        /// Case-insensitive filter applied to every incoming pack id; ids outside it are ignored
        /// when spending and reported as unlocked.
        /// </summary>
        private static readonly HashSet<string> KnownBuiltInPacks = new(StarterPacks.Concat(LockablePacks), StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new();
        private readonly string _progressPath;
        /// <summary>
        /// Holds lowercase ids and always contains the starters, so extras are counted against
        /// LockablePacks rather than by Count.
        /// </summary>
        private readonly HashSet<string> _unlockedPacks = new(StringComparer.OrdinalIgnoreCase);

        private long _totalTypedKeystrokes;
        private int _earnedUnlockCredits;
        private int _availableUnlockCredits;
        /// <summary>
        /// Progress toward the next credit; it is held at 0 once every credit is earned.
        /// </summary>
        private long _keystrokesIntoCurrentTier;
        /// <summary>
        /// These two fields drive write batching; both reset only after a successful write, so a
        /// failed write is retried on later keystrokes.
        /// </summary>
        private int _unflushedCount;
        private DateTime _lastFlushUtc = DateTime.UtcNow;
        /// <summary>
        /// Set when progress.json exists but could not be read; the next write first copies it to
        /// progress.json.bak, so the credits it holds are never overwritten.
        /// </summary>
        private bool _keepUnreadableFile;

        public string ProgressPath => _progressPath;

        /// <summary>
        /// Creates the folder if needed and loads at once, so the progress file is written during
        /// construction unless the read succeeds or the write fails.
        /// </summary>
        public UnlockProgressService(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            _progressPath = Path.Combine(dataDir, "progress.json");
            Load();
        }

        private void Load()
        {
            lock (_lock)
            {
                // Starting from the starters guarantees they are present whatever the file holds.
                _unlockedPacks.Clear();
                foreach (string starter in StarterPacks)
                    _unlockedPacks.Add(starter);

                try
                {
                    if (File.Exists(_progressPath))
                    {
                        string json = File.ReadAllText(_progressPath, System.Text.Encoding.UTF8);
                        ProgressData? data = JsonConvert.DeserializeObject<ProgressData>(json);
                        if (data != null)
                        {
                            _totalTypedKeystrokes = Math.Max(0, data.TotalTypedKeystrokes);

                            if (data.UnlockedPacks != null)
                            {
                                foreach (string pack in data.UnlockedPacks)
                                {
                                    // Only known ids are kept, trimmed and lowercased; blank or
                                    // unknown entries are dropped.
                                    if (!string.IsNullOrWhiteSpace(pack) && KnownBuiltInPacks.Contains(pack.Trim()))
                                        _unlockedPacks.Add(pack.Trim().ToLowerInvariant());
                                }
                            }

                            int alreadyUnlockedExtras = GetUnlockedExtraCountLocked();
                            // Earned credits are clamped to at most one per lockable pack and at
                            // least the extras already unlocked, since each unlock used one; a
                            // file saying 1 earned with 3 extras unlocked loads as 3.
                            _earnedUnlockCredits = Math.Max(alreadyUnlockedExtras, Math.Min(LockablePacks.Length, Math.Max(0, data.EarnedUnlockCredits)));
                            int availableFromFile = Math.Max(0, _earnedUnlockCredits - alreadyUnlockedExtras);
                            // Available credits cannot exceed earned minus spent: with 5 earned, 3
                            // extras and 4 in the file, 5 − 3 = 2 is kept.
                            _availableUnlockCredits = Math.Min(availableFromFile, Math.Max(0, data.AvailableUnlockCredits));
                            _keystrokesIntoCurrentTier = _earnedUnlockCredits >= LockablePacks.Length
                                ? 0
                                : Math.Max(0, data.KeystrokesIntoCurrentTier);

                            // A file with keystrokes but neither earned credits nor tier progress
                            // has its credits rebuilt from the total and saved right away.
                            if (data.EarnedUnlockCredits == 0 && data.KeystrokesIntoCurrentTier == 0 && _totalTypedKeystrokes > 0)
                            {
                                RecalculateCreditsFromTotalLocked(alreadyUnlockedExtras);
                                SaveLocked();
                            }

                            // Returning here skips the write below, so a valid file is only
                            // rewritten on load when the rebuild ran.
                            return;
                        }
                    }
                }
                catch
                {
                    _keepUnreadableFile = File.Exists(_progressPath);
                }

                // Reached when the file is missing, reads as null or throws; the current state is
                // written, which on a first run is the starters with zero counters. A file that
                // threw is copied aside first, and while that copy fails nothing is written.
                SaveLocked();
            }
        }

        /// <summary>
        /// Replays the tiers from the total: 1800 keystrokes pay 500 then 1000, leaving 300, which
        /// is short of 2000, so the result is 2 credits with 300 into the third tier. Earned never
        /// drops below the extras already unlocked, and available is earned minus those extras.
        /// </summary>
        private void RecalculateCreditsFromTotalLocked(int alreadyUnlockedExtras)
        {
            long remaining = _totalTypedKeystrokes;
            int earned = 0;
            for (int i = 0; i < LockablePacks.Length; i++)
            {
                long cost = GetTierCost(i);
                if (remaining < cost)
                {
                    break;
                }

                remaining -= cost;
                earned++;
            }

            _earnedUnlockCredits = Math.Max(alreadyUnlockedExtras, earned);
            _availableUnlockCredits = Math.Max(0, _earnedUnlockCredits - alreadyUnlockedExtras);
            _keystrokesIntoCurrentTier = _earnedUnlockCredits >= LockablePacks.Length ? 0 : remaining;
        }

        /// <summary>
        /// Caller must hold _lock. The pack list is sorted so the file content is stable; a write
        /// error is swallowed and the batching counters keep their values.
        /// </summary>
        private void SaveLocked()
        {
            try
            {
                if (_keepUnreadableFile)
                {
                    File.Copy(_progressPath, _progressPath + ".bak", true);
                    _keepUnreadableFile = false;
                }

                var data = new ProgressData
                {
                    TotalTypedKeystrokes = _totalTypedKeystrokes,
                    EarnedUnlockCredits = _earnedUnlockCredits,
                    AvailableUnlockCredits = _availableUnlockCredits,
                    KeystrokesIntoCurrentTier = _keystrokesIntoCurrentTier,
                    UnlockedPacks = _unlockedPacks.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
                };

                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(_progressPath, json, System.Text.Encoding.UTF8);
                _unflushedCount = 0;
                _lastFlushUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes only if keystrokes were counted since the last successful write; new credits and
        /// unlocks are saved when they happen.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
            {
                if (_unflushedCount > 0)
                    SaveLocked();
            }
        }

        /// <summary>
        /// Adds count keystrokes and returns how many credits they completed; a zero or negative
        /// count changes nothing and returns 0.
        /// </summary>
        public int RecordRealTypedKey(int count = 1)
        {
            if (count <= 0)
                return 0;

            lock (_lock)
            {
                // The total keeps growing after all credits are earned; only tier progress stops.
                _totalTypedKeystrokes += count;
                _unflushedCount += count;

                int granted = 0;
                if (_earnedUnlockCredits < LockablePacks.Length)
                {
                    _keystrokesIntoCurrentTier += count;
                    // One call can cross several tiers: 450 into the first tier plus 600 gives
                    // 1050, paying 500 for one credit and leaving 550, below the next cost of
                    // 1000, so granted is 1.
                    while (_earnedUnlockCredits < LockablePacks.Length)
                    {
                        long cost = GetTierCost(_earnedUnlockCredits);
                        if (_keystrokesIntoCurrentTier < cost)
                            break;
                        _keystrokesIntoCurrentTier -= cost;
                        _earnedUnlockCredits++;
                        _availableUnlockCredits++;
                        granted++;
                    }

                    if (_earnedUnlockCredits >= LockablePacks.Length)
                        _keystrokesIntoCurrentTier = 0;
                }

                // A new credit is saved at once; otherwise the write waits for 20 unsaved
                // keystrokes or a keystroke arriving 5 seconds after the last write.
                if (granted > 0 || _unflushedCount >= 20 || (DateTime.UtcNow - _lastFlushUtc).TotalSeconds >= 5.0)
                    SaveLocked();

                return granted;
            }
        }

        /// <summary>
        /// Negative indexes use the first cost and indexes past the table reuse the last, so -2
        /// gives 500 and 10 gives 16000.
        /// </summary>
        public static long GetTierCost(int creditIndex)
        {
            if (creditIndex < 0)
                creditIndex = 0;
            if (creditIndex >= UnlockTierCosts.Length)
                return UnlockTierCosts[UnlockTierCosts.Length - 1];
            return UnlockTierCosts[creditIndex];
        }

        /// <summary>
        /// Counts lockable packs present in the set; caller must hold _lock.
        /// </summary>
        private int GetUnlockedExtraCountLocked()
        {
            int count = 0;
            foreach (string pack in LockablePacks)
            {
                if (_unlockedPacks.Contains(pack))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Blank ids and ids outside the built-in list report as unlocked, so only known lockable
        /// packs can be blocked.
        /// </summary>
        public bool IsPackUnlocked(string packId)
        {
            if (string.IsNullOrWhiteSpace(packId))
                return true;

            string id = packId.Trim().ToLowerInvariant();
            if (!KnownBuiltInPacks.Contains(id))
                return true;

            lock (_lock)
            {
                return _unlockedPacks.Contains(id);
            }
        }

        /// <summary>
        /// Only refs starting with builtin: are checked, and the pack name is the text between that
        /// 8-character prefix and the first slash, so builtin:silver/a.wav checks silver. With no
        /// slash, or a slash right after the prefix, the ref reports as unlocked.
        /// </summary>
        public bool IsSoundRefUnlocked(string soundRef)
        {
            if (string.IsNullOrWhiteSpace(soundRef))
                return true;

            string lower = soundRef;
            if (!lower.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
                return true;

            int colon = lower.IndexOf('/');
            if (colon <= 8)
                return true;

            string pack = lower.Substring(8, colon - 8);
            return IsPackUnlocked(pack);
        }

        /// <summary>
        /// Returns, in first-seen order and without duplicates, the known packs from the input that
        /// are still locked, skipping blank, unknown and unlocked ids; Silver, silver, blue and foo
        /// yield only silver while silver is locked.
        /// </summary>
        public List<string> GetMissingPacks(IEnumerable<string> requiredPacks)
        {
            lock (_lock)
            {
                var missing = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pack in requiredPacks)
                {
                    if (string.IsNullOrWhiteSpace(pack))
                        continue;
                    string id = pack.Trim().ToLowerInvariant();
                    if (!KnownBuiltInPacks.Contains(id))
                        continue;
                    if (_unlockedPacks.Contains(id))
                        continue;
                    if (seen.Add(id))
                        missing.Add(id);
                }

                return missing;
            }
        }

        public bool AreAllPacksUnlocked(IEnumerable<string> requiredPacks)
        {
            return GetMissingPacks(requiredPacks).Count == 0;
        }

        /// <summary>
        /// Each missing pack costs exactly one credit whatever the tier, so this is the missing
        /// count.
        /// </summary>
        public int GetRequiredCreditsForPacks(IEnumerable<string> requiredPacks)
        {
            return GetMissingPacks(requiredPacks).Count;
        }

        /// <summary>
        /// All or nothing: packs are picked with the same filtering as GetMissingPacks, then either
        /// all are unlocked at one credit each and saved, or none are and error reports the
        /// shortfall.
        /// </summary>
        public bool TryUnlockPacks(IEnumerable<string> targetPacks, out int spentCredits, out List<string> newlyUnlocked, out string error)
        {
            lock (_lock)
            {
                newlyUnlocked = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pack in targetPacks)
                {
                    if (string.IsNullOrWhiteSpace(pack))
                        continue;
                    string id = pack.Trim().ToLowerInvariant();
                    if (!KnownBuiltInPacks.Contains(id))
                        continue;
                    if (_unlockedPacks.Contains(id))
                        continue;
                    if (seen.Add(id))
                        newlyUnlocked.Add(id);
                }

                // Having nothing to unlock counts as success with zero spent.
                if (newlyUnlocked.Count == 0)
                {
                    spentCredits = 0;
                    error = "";
                    return true;
                }

                int required = newlyUnlocked.Count;
                // On a shortfall the list is cleared so the caller sees no packs as unlocked, and
                // the error text carries the required and held counts.
                if (_availableUnlockCredits < required)
                {
                    spentCredits = 0;
                    newlyUnlocked.Clear();
                    error = $"需要 {required} 次解锁机会（当前拥有 {_availableUnlockCredits} 次），请在开启音效状态下继续打字获得解锁次数。";
                    return false;
                }

                _availableUnlockCredits -= required;
                foreach (string pack in newlyUnlocked)
                    _unlockedPacks.Add(pack);

                SaveLocked();
                spentCredits = required;
                error = "";
                return true;
            }
        }

        /// <summary>
        /// The tier target is 0 once every credit is earned. AllUnlocked counts packs actually
        /// unlocked while AllCreditsEarned counts credits, so all credits can be earned while some
        /// packs stay locked.
        /// </summary>
        public ProgressSnapshot GetSnapshot()
        {
            lock (_lock)
            {
                int unlockedExtras = GetUnlockedExtraCountLocked();
                bool allUnlocked = unlockedExtras >= LockablePacks.Length;
                bool allEarned = _earnedUnlockCredits >= LockablePacks.Length;
                long tierTarget = allEarned ? 0 : GetTierCost(_earnedUnlockCredits);

                return new ProgressSnapshot
                {
                    TotalTypedKeystrokes = _totalTypedKeystrokes,
                    EarnedUnlockCredits = _earnedUnlockCredits,
                    AvailableUnlockCredits = _availableUnlockCredits,
                    KeystrokesIntoCurrentTier = _keystrokesIntoCurrentTier,
                    CurrentTierTarget = tierTarget,
                    UnlockedPacks = _unlockedPacks.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
                    UnlockedExtraCount = unlockedExtras,
                    TotalLockableCount = LockablePacks.Length,
                    AllUnlocked = allUnlocked,
                    AllCreditsEarned = allEarned,
                    TierCosts = UnlockTierCosts
                };
            }
        }
    }
}
