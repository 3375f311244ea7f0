/*
 * Counts unlocked gallery content in the newest game save: album entries, scenes, character cards
 * and booty-call events. A static constructor loads and strictly validates an embedded unlock
 * manifest of switch ids and item id pairs. If that fails, the runtime wraps the
 * InvalidDataException in a TypeInitializationException on first use, and the type stays unusable.
 * Read finds the save directory and reads global.rpgsave to pick the newest indexed slot. It
 * decompresses that slot with a nested LZString base64 decoder, parses the JSON, checks its object
 * types and version id, and then counts set switches and held items. Problems found in the
 * manifest or save data raise exceptions instead of returning partial counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TreasureOfNadiaTrainer {
    /// <summary>
    /// All state is static and set once in the static constructor, so every Read call shares the
    /// same manifest lists and serializer.
    /// </summary>
    public static class SaveReader {
        /// <summary>
        /// Set from the validated list lengths, so they are 33, 118, 13 and 12 whenever the class
        /// has loaded.
        /// </summary>
        public readonly static int CGTotal, SceneTotal, CardTotal, BootyTotal;
        public const string UnknownDetail = "CG — / 33 · Scene — / 118 · 人物卡 — / 13 · Booty Call — / 12";
        private const string GameTitle = "Treasure of Nadia";
        private const string GlobalId = "RPGMV";
        private const int DataVersionId = 26456495;
        /// <summary>
        /// Byte limit passed to Core.ReadBounded for one compressed save file.
        /// </summary>
        private const int MaxSaveBytes = 4194304;
        /// <summary>
        /// One limit used in several places: the serializer's MaxJsonLength, the decompressed text
        /// length, the decompressor's loop count and its dictionary size.
        /// </summary>
        private const int MaxJsonChars = 8388608;

        /// <summary>
        /// Sorted, de-duplicated switch ids from the manifest; BootySwitches is further required to
        /// be exactly 201 through 212.
        /// </summary>
        private static readonly int[] SceneSwitches, BootySwitches;
        /// <summary>
        /// Each pair names a locked and an unlocked item id; holding either one counts the entry as
        /// unlocked.
        /// </summary>
        private static readonly ItemPair[] AlbumPairs, ProfilePairs;
        private static readonly JavaScriptSerializer Serializer;

        /// <summary>
        /// Results go into locals and are copied to the static fields only after every check
        /// passes; a throw here leaves the type unusable in any case.
        /// </summary>
        static SaveReader() {
            Serializer = CreateSerializer();
            int[] scenes = null; ItemPair[] albums = null, profiles = null;
            // An InvalidDataException from the checks is rethrown as is; any other failure, such
            // as a JSON parse error, is wrapped, so callers see one exception type.
            try {
                // The manifest is UTF-8 JSON; text over 1048576 chars is refused before it is
                // parsed.
                var text = Encoding.UTF8.GetString(Core.Resource("Unlock"));
                if (text.Length > 1048576) throw new InvalidDataException("Unlock manifest is too large");
                var obj = Serializer.DeserializeObject(text);
                // Scene ids may sit under any of four key names; the first one present wins and
                // must be an array.
                scenes = ReadIds(obj, "sceneSwitches", "sceneSwitchIds", "scenes", "scene");
                BootySwitches = ReadIds(obj, "bootySwitches");
                // ExtractIds sorts its output, so the gate check needs exactly the ids 201 to 212
                // in ascending order; for example, index 0 must be 201 and index 11 must be 212.
                if (BootySwitches.Length != 12) throw new InvalidDataException("Unlock Booty Call list is invalid");
                for (int i = 0; i < 12; i++)
                    if (BootySwitches[i] != 201 + i) throw new InvalidDataException("Unlock Booty Call gates are invalid");
                // A missing or non-array list throws inside ExtractPairs; an empty list gives zero
                // pairs, which ValidateManifest rejects.
                albums = ReadPairs(obj, "album");
                profiles = ReadPairs(obj, "profiles");
                ValidateManifest(obj, scenes, albums, profiles);
                if (scenes == null || scenes.Length == 0 || albums == null || albums.Length == 0 || profiles == null || profiles.Length == 0)
                    throw new InvalidDataException("Unlock manifest is incomplete");
            } catch (InvalidDataException) { throw; }
            catch (Exception exception) { throw new InvalidDataException("Unlock manifest cannot be loaded", exception); }
            SceneSwitches = scenes; AlbumPairs = albums; ProfilePairs = profiles;
            // Totals come from the validated list lengths, not from the manifest's own totals
            // object.
            CGTotal = AlbumPairs.Length; SceneTotal = SceneSwitches.Length; CardTotal = ProfilePairs.Length; BootyTotal = BootySwitches.Length;
        }

        /// <summary>
        /// MaxJsonLength is raised to MaxJsonChars so a save of that many characters can still be
        /// parsed.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer() {
            return new JavaScriptSerializer { MaxJsonLength = MaxJsonChars };
        }

        /// <summary>
        /// Returns zero counts tagged as a new save when there is no save directory, no
        /// global.rpgsave, or an empty index with no slot files. It throws when slot files exist
        /// without a usable index. The chosen slot must hold ten top-level groups with their
        /// expected type markers and the expected data version id before anything is counted.
        /// </summary>
        public static SaveCounts Read(string gameRoot, string overrideSaveRoot) {
            var root = ResolveSaveRoot(gameRoot, overrideSaveRoot);
            if (root == null) return new SaveCounts(0, 0, 0, " · 新存档");
            var globalPath = Path.Combine(root, "global.rpgsave");
            bool hasSaveFiles = HasSaveFiles(root);
            if (!File.Exists(globalPath)) {
                // Slot files without the index leave the directory in an unexpected state, so it
                // is reported instead of being treated as empty.
                if (hasSaveFiles) throw new InvalidDataException("Save files exist without global.rpgsave");
                return new SaveCounts(0, 0, 0, " · 新存档");
            }
            var globalSave = ReadCompressedJson(globalPath);
            var global = Deserialize(globalSave, "global.rpgsave");
            var latest = FindLatestSlot(root, global);
            if (latest == null) {
                // An index with no non-null slot entries and no slot files is treated as a fresh
                // install; any other index that names no existing, matching slot is an error.
                if (!hasSaveFiles && IsEmptyGlobal(global)) return new SaveCounts(0, 0, 0, " · 新存档");
                throw new InvalidDataException("No valid Treasure of Nadia save is indexed by global.rpgsave");
            }
            // RPG Maker MV compresses save files with LZString.compressToBase64.
            var json = ReadCompressedJson(latest.Path);
            var data = Deserialize(json, Path.GetFileName(latest.Path));
            var map = AsDictionary(data);
            if (map == null) throw new InvalidDataException("Save contents are not an RPG Maker MV object");
            // Each group must carry its class name under the '@' key; for example, 'party' must
            // carry 'Game_Party'.
            string[] requiredGroups = { "system", "screen", "timer", "switches", "variables", "selfSwitches", "actors", "party", "map", "player" };
            string[] requiredTypes = { "Game_System", "Game_Screen", "Game_Timer", "Game_Switches", "Game_Variables", "Game_SelfSwitches", "Game_Actors", "Game_Party", "Game_Map", "Game_Player" };
            for (int i = 0; i < requiredGroups.Length; i++) {
                var group = AsDictionary(Get(map, requiredGroups[i]));
                if (group == null || ToStringValue(Get(group, "@")) != requiredTypes[i]) throw new InvalidDataException("存档对象类型异常");
            }
            var system = AsDictionary(Get(map, "system"));
            var switches = AsDictionary(Get(map, "switches"));
            var party = AsDictionary(Get(map, "party"));
            if (system == null || switches == null || party == null) throw new InvalidDataException("存档内容不完整");
            // The save's system version id must equal DataVersionId, so saves from other data
            // versions are rejected rather than miscounted.
            if (ToInt(Get(system, "_versionId")) != DataVersionId) throw new InvalidDataException("存档版本与游戏不匹配");
            // Switch data may be a plain array or a wrapper object holding the array under '@a'.
            var switchData = UnwrapArray(Get(switches, "_data"), "switches._data");
            var itemMap = AsDictionary(Get(party, "_items"));
            // Items must be an object keyed by item id and must not carry an '@r' entry.
            if (itemMap == null || Get(itemMap, "@r") != null) throw new InvalidDataException("存档解锁数据格式异常");

            // Scenes and booty calls count set switches; albums and cards count the item pairs in
            // which at least one item is held.
            int scenes = CountSwitches(switchData, SceneSwitches);
            int albums = CountItems(itemMap, AlbumPairs);
            int cards = CountItems(itemMap, ProfilePairs);
            int bootyCalls = CountSwitches(switchData, BootySwitches);

            // The constructor takes albums before scenes, which differs from the order they were
            // computed in.
            return new SaveCounts(albums, scenes, cards, bootyCalls, " · 最新存档");
        }

        /// <summary>
        /// An override path wins outright, and a missing override directory yields null with no
        /// fallback search. Otherwise candidates are tried in order: www\save and save under the
        /// game root, then eight folders under local and then roaming app data. The first existing
        /// directory holding global.rpgsave or a file*.rpgsave is returned; failing that, the first
        /// existing directory, or null if none exists.
        /// </summary>
        private static string ResolveSaveRoot(string gameRoot, string overrideSaveRoot) {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(overrideSaveRoot)) {
                // Surrounding whitespace and double quotes are stripped before the existence
                // check.
                var normalized = overrideSaveRoot.Trim().Trim('"');
                if (!Directory.Exists(normalized)) return null;
                return Path.GetFullPath(normalized).TrimEnd(Path.DirectorySeparatorChar);
            }
            if (!string.IsNullOrWhiteSpace(gameRoot)) {
                var normalized = gameRoot.Trim().Trim('"');
                candidates.Add(Path.Combine(normalized, "www", "save"));
                candidates.Add(Path.Combine(normalized, "save"));
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AddDataCandidates(candidates, localAppData);
            AddDataCandidates(candidates, roamingAppData);

            // Paths are compared case-insensitively, so a folder reached through two candidates is
            // probed only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string firstExistingDirectory = null;
            foreach (var raw in candidates) {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string full;
                // A path that GetFullPath rejects is skipped instead of ending the search.
                try { full = Path.GetFullPath(raw.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar); } catch (Exception) { continue; }
                if (!seen.Add(full) || !Directory.Exists(full)) continue;
                string globalPath = Path.Combine(full, "global.rpgsave");
                // HasSaveFiles throws IOException when a directory cannot be listed, and that ends
                // the whole search.
                if (File.Exists(globalPath) || HasSaveFiles(full)) return full;
                // An existing but empty folder is kept as a fallback, so a location with no saves
                // yet can still be returned.
                if (firstExistingDirectory == null) firstExistingDirectory = full;
            }
            return firstExistingDirectory;
        }

        /// <summary>
        /// Adds eight subfolders of basePath; a blank base, as when a special folder is
        /// unavailable, adds nothing.
        /// </summary>
        private static void AddDataCandidates(List<string> candidates, string basePath) {
            if (string.IsNullOrWhiteSpace(basePath)) return;
            string[] children = {
                GameTitle,
                "TreasureOfNadia",
                "Treasure of Nadia\\User Data",
                "TreasureOfNadia\\User Data",
                "nwjs",
                "nwjs\\save",
                "nwjs\\Treasure of Nadia",
                "nwjs\\TreasureOfNadia"
            };
            foreach (var child in children) candidates.Add(Path.Combine(basePath, child));
        }

        /// <summary>
        /// The index may parse as an array whose positions are slot ids, or as an object keyed by
        /// positive integer strings. Among matching slots whose files exist, the highest timestamp
        /// wins and a tie goes to the lower id; for example, slot 3 and slot 1 both at 500 choose
        /// slot 1. Returns null when no slot qualifies.
        /// </summary>
        private static SaveSlot FindLatestSlot(string saveRoot, object global) {
            var entries = new List<SaveSlot>();
            var array = global as object[];
            if (array != null) {
                // Position 0 is skipped, so slot ids start at 1.
                for (int i = 1; i < array.Length; i++) AddSlot(entries, saveRoot, i, AsDictionary(array[i]));
            } else {
                var globalMap = AsDictionary(global);
                if (globalMap != null) {
                    int id;
                    foreach (KeyValuePair<string, object> entry in globalMap) if (int.TryParse(entry.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0) AddSlot(entries, saveRoot, id, AsDictionary(entry.Value));
                }
            }
            SaveSlot latest = null;
            foreach (var entry in entries) {
                // Slots listed in the index but missing on disk are ignored.
                if (!File.Exists(entry.Path)) continue;
                if (latest == null || entry.Timestamp > latest.Timestamp || (entry.Timestamp == latest.Timestamp && entry.Id < latest.Id)) latest = entry;
            }
            return latest;
        }

        /// <summary>
        /// Keeps a slot only when its globalId and title match the expected values exactly and its
        /// timestamp is a positive finite number. The file name is built from the id; for example,
        /// id 7 gives file7.rpgsave under root.
        /// </summary>
        private static void AddSlot(List<SaveSlot> entries, string root, int id, IDictionary<string, object> map) {
            if (map == null) return;

            string globalId = ToStringValue(Get(map, "globalId"));
            string title = ToStringValue(Get(map, "title"));
            if (!string.Equals(globalId, GlobalId, StringComparison.Ordinal) ||
                !string.Equals(title, GameTitle, StringComparison.Ordinal)) return;

            double timestamp = ToDouble(Get(map, "timestamp"));
            if (timestamp <= 0 || double.IsNaN(timestamp) || double.IsInfinity(timestamp)) return;

            string path = Path.Combine(root, "file" + id.ToString(CultureInfo.InvariantCulture) + ".rpgsave");
            entries.Add(new SaveSlot { Id = id, Timestamp = timestamp, Path = path });
        }

        /// <summary>
        /// Counts the ids whose switch reads as on; ids past the end of an array read as off.
        /// </summary>
        private static int CountSwitches(object data, int[] ids) {
            int total = 0;
            foreach (int id in ids)
                if (ReadIndexedBool(data, id)) total++;
            return total;
        }

        /// <summary>
        /// An entry counts once if either of its items has a positive quantity; for example, locked
        /// 0 and unlocked 2 counts 1, and both 0 counts nothing.
        /// </summary>
        private static int CountItems(object data, ItemPair[] pairs) {
            int total = 0;
            foreach (var pair in pairs) {
                var locked = ReadIndexedNumber(data, pair.Locked);
                var unlocked = ReadIndexedNumber(data, pair.Unlocked);
                if (locked > 0 || unlocked > 0) total++;
            }
            return total;
        }

        /// <summary>
        /// Any listing failure is rethrown as IOException, so an unreadable directory stops the
        /// caller instead of looking empty.
        /// </summary>
        private static bool HasSaveFiles(string root) {
            try {
                string[] files = Directory.GetFiles(root, "file*.rpgsave", SearchOption.TopDirectoryOnly);
                return files != null && files.Length > 0;
            } catch (Exception exception) { throw new IOException("Cannot inspect save directory", exception); }
        }

        /// <summary>
        /// An index is empty when every entry after position 0, or every positive-keyed entry, is
        /// null; a value that is neither an array nor an object is not treated as empty.
        /// </summary>
        private static bool IsEmptyGlobal(object global) {
            var array = global as object[];
            if (array != null) {
                for (int i = 1; i < array.Length; i++) if (array[i] != null) return false;
                return true;
            }
            var map = AsDictionary(global);
            if (map == null) return false;
            int id;
            foreach (KeyValuePair<string, object> entry in map)
                if (int.TryParse(entry.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0 && entry.Value != null) return false;
            return true;
        }

        /// <summary>
        /// A missing switch reads as false and a bool passes through. A non-string number is true
        /// when nonzero, so 1 is on and 0 is off. Strings and any other values throw.
        /// </summary>
        private static bool ReadIndexedBool(object data, int id) {
            object value = ReadIndexed(data, id);
            if (value == null) return false;
            if (value is bool) return (bool)value;
            double number;
            if (!(value is string) && double.TryParse(ToStringValue(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number)) return number != 0;
            throw new InvalidDataException("存档开关类型异常");
        }

        /// <summary>
        /// A missing item reads as 0. A quantity must be a non-string, non-bool, finite,
        /// non-negative whole number; for example, 3 passes while 2.5 or -1 throws.
        /// </summary>
        private static double ReadIndexedNumber(object data, int id) {
            object value = ReadIndexed(data, id);
            if (value == null) return 0;
            if (value is bool || value is string) throw new InvalidDataException("存档物品数量类型异常");
            double number;
            if (!double.TryParse(ToStringValue(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number != Math.Floor(number))
                throw new InvalidDataException("存档物品数量异常");
            return number;
        }

        /// <summary>
        /// Looks the id up as a string key when data is a dictionary, otherwise as an array index;
        /// an out-of-range index or any other shape gives null.
        /// </summary>
        private static object ReadIndexed(object data, int id) {
            string key = id.ToString(CultureInfo.InvariantCulture);
            var map = AsDictionary(data);
            if (map != null) return Get(map, key);
            var array = data as Array;
            if (array != null && id >= 0 && id < array.Length) return array.GetValue(id);
            return null;
        }

        private static Array UnwrapArray(object value, string fieldName) {
            var array = value as Array;
            if (array != null) return array;
            var map = AsDictionary(value);
            if (map == null || Get(map, "@r") != null) throw new InvalidDataException(fieldName + " 格式异常");
            var raw = Get(map, "@a");
            if (raw is Array) return (Array)raw;
            throw new InvalidDataException(fieldName + " 不是数组");
        }

        /// <summary>
        /// Parse errors are wrapped with the file name, so the message shows which file failed.
        /// </summary>
        private static object Deserialize(string json, string name) {
            if (string.IsNullOrEmpty(json)) throw new InvalidDataException(name + " is empty");
            try { return Serializer.DeserializeObject(json); }
            catch (Exception exception) { throw new InvalidDataException(name + " is not valid RPG Maker JSON", exception); }
        }

        /// <summary>
        /// The bytes are read as UTF-8 base64 text and then decompressed; empty output, as from an
        /// empty file, or output longer than MaxJsonChars is rejected.
        /// </summary>
        private static string ReadCompressedJson(string path) {
            var bytes = Core.ReadBounded(path, MaxSaveBytes);
            string compressed = Encoding.UTF8.GetString(bytes);
            string json = LzString.DecompressFromBase64(compressed);
            if (string.IsNullOrEmpty(json) || json.Length > MaxJsonChars) throw new InvalidDataException(Path.GetFileName(path) + " cannot be decompressed");
            return json;
        }

        private static IDictionary<string, object> AsDictionary(object value) {
            return value as IDictionary<string, object>;
        }

        /// <summary>
        /// Tries an exact key match first, then a case-insensitive scan that returns the first
        /// match in enumeration order.
        /// </summary>
        private static object Get(IDictionary<string, object> map, string name) {
            object value;
            if (map.TryGetValue(name, out value)) return value;
            foreach (KeyValuePair<string, object> entry in map)
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)) return entry.Value;
            return null;
        }

        /// <summary>
        /// Null becomes the empty string; other values are formatted with the invariant culture, so
        /// numbers parse back with '.' as the decimal point.
        /// </summary>
        private static string ToStringValue(object value) {
            if (value == null) return "";
            var text = value as string;
            return text ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Common numeric types convert directly, and other values are parsed as invariant text;
        /// null or unparsable values give 0, which AddSlot rejects as a timestamp.
        /// </summary>
        private static double ToDouble(object value) {
            if (value == null) return 0;
            if (value is double) return (double)value;
            if (value is float) return (float)value;
            if (value is decimal) return (double)(decimal)value;
            if (value is int) return (int)value;
            double number;
            if (!double.TryParse(ToStringValue(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return 0;
            return number;
        }

        /// <summary>
        /// Tries each key name in order and uses the first non-null value, which must be an array;
        /// if none of the names is present, it throws.
        /// </summary>
        private static int[] ReadIds(object root, params string[] names) {
            var map = AsDictionary(root);
            if (map != null)
                foreach (var name in names) {
                    var value = Get(map, name);
                    if (value != null) {
                        if (!(value is Array)) throw new InvalidDataException("Unlock id list is invalid");
                        return ExtractIds(value);
                    }
                }
            throw new InvalidDataException("Unlock id list is missing");
        }

        /// <summary>
        /// Requires exactly 118 scene ids, each from 1 to 10000, plus 33 album pairs and 13 profile
        /// pairs. No item id may be shared across any two pairs. The totals object must match 33
        /// and 118, and the identity fields must equal the expected title, the steamAppId and
        /// steamBuildId strings and DataVersionId.
        /// </summary>
        private static void ValidateManifest(object root, int[] scenes, ItemPair[] albums, ItemPair[] profiles) {
            if (scenes == null || scenes.Length != 118) throw new InvalidDataException("Unlock scene list is invalid");
            if (albums == null || albums.Length != 33) throw new InvalidDataException("Unlock album list is invalid");
            if (profiles == null || profiles.Length != 13) throw new InvalidDataException("Unlock profile list is invalid");
            var sceneIds = new HashSet<int>();
            // ExtractIds has already removed duplicates, so a duplicated manifest id leaves the
            // list short and fails the count check above.
            foreach (int id in scenes) if (id <= 0 || id > 10000 || !sceneIds.Add(id)) throw new InvalidDataException("Unlock scene list contains duplicates");
            var itemIds = new HashSet<int>();
            foreach (var pair in albums) ValidatePair(pair, itemIds);
            foreach (var pair in profiles) ValidatePair(pair, itemIds);
            var data = AsDictionary(root);
            var totals = data == null ? null : AsDictionary(Get(data, "totals"));
            if (totals == null || ToInt(Get(totals, "cg")) != 33 || ToInt(Get(totals, "scene")) != 118) throw new InvalidDataException("Unlock totals are invalid");
            if (data == null || !string.Equals(ToStringValue(Get(data, "game")), GameTitle, StringComparison.Ordinal) || !string.Equals(ToStringValue(Get(data, "steamAppId")), "1737100", StringComparison.Ordinal) || !string.Equals(ToStringValue(Get(data, "steamBuildId")), "25069794", StringComparison.Ordinal) || ToInt(Get(data, "dataVersionId")) != DataVersionId) throw new InvalidDataException("Unlock manifest identity is invalid");
        }

        /// <summary>
        /// The shared set makes every locked and unlocked id unique across both the album and
        /// profile lists; for example, an album pair that reuses a profile's unlocked id throws.
        /// </summary>
        private static void ValidatePair(ItemPair pair, HashSet<int> itemIds) {
            if (pair == null || pair.Locked <= 0 || pair.Unlocked <= 0 || pair.LockedQuantity <= 0 || pair.UnlockedQuantity <= 0) throw new InvalidDataException("Unlock item pair is invalid");
            if (!itemIds.Add(pair.Locked) || !itemIds.Add(pair.Unlocked)) throw new InvalidDataException("Unlock item pairs overlap");
        }

        /// <summary>
        /// Non-integer or missing values become 0, which never matches the required totals or
        /// DataVersionId.
        /// </summary>
        private static int ToInt(object value) {
            int number;
            if (!TryInt(value, out number)) return 0;
            return number;
        }

        /// <summary>
        /// Returns the first non-empty pair list among the names; if the root is not an object or
        /// every list is empty, the empty result is rejected by ValidateManifest.
        /// </summary>
        private static ItemPair[] ReadPairs(object root, params string[] names) {
            var map = AsDictionary(root);
            if (map == null) return new ItemPair[0];
            foreach (var name in names) {
                var pairs = ExtractPairs(Get(map, name));
                if (pairs.Length > 0) return pairs;
            }
            return new ItemPair[0];
        }

        /// <summary>
        /// An entry is either an array of at least two ids, with both quantities set to 1, or an
        /// object with locked or lock and unlocked or unlock ids plus optional positive quantities
        /// that default to 1. Shorter arrays fall through to the object path and throw because they
        /// are not objects.
        /// </summary>
        private static ItemPair[] ExtractPairs(object value) {
            var pairs = new List<ItemPair>();
            var array = value as Array;
            if (array == null) throw new InvalidDataException("Unlock pair list is invalid");
            foreach (var entry in array) {
                var tuple = entry as Array;
                if (tuple != null && tuple.Length >= 2) {
                    int locked, unlocked;
                    if (!TryInt(tuple.GetValue(0), out locked) || !TryInt(tuple.GetValue(1), out unlocked)) throw new InvalidDataException("Unlock pair contains an invalid item id");
                    pairs.Add(new ItemPair(locked, unlocked, 1, 1));
                    continue;
                }
                var map = AsDictionary(entry);
                if (map == null) throw new InvalidDataException("Unlock pair entry is invalid");
                var rawLocked = Get(map, "locked") ?? Get(map, "lock");
                var rawUnlocked = Get(map, "unlocked") ?? Get(map, "unlock");
                int lockId, unlockId;
                if (!TryInt(rawLocked, out lockId) || !TryInt(rawUnlocked, out unlockId)) throw new InvalidDataException("Unlock pair contains an invalid item id");
                int lockedQuantity = 1, unlockedQuantity = 1;
                var rawLockedQuantity = Get(map, "lockedQuantity");
                var rawUnlockedQuantity = Get(map, "unlockedQuantity");
                if (rawLockedQuantity != null && !TryInt(rawLockedQuantity, out lockedQuantity)) throw new InvalidDataException("Unlock pair contains an invalid quantity");
                if (rawUnlockedQuantity != null && !TryInt(rawUnlockedQuantity, out unlockedQuantity)) throw new InvalidDataException("Unlock pair contains an invalid quantity");
                if (lockedQuantity <= 0 || unlockedQuantity <= 0) throw new InvalidDataException("Unlock pair quantity is invalid");
                pairs.Add(new ItemPair(lockId, unlockId, lockedQuantity, unlockedQuantity));
            }
            return pairs.ToArray();
        }

        /// <summary>
        /// Every entry must be a positive integer; the result is sorted ascending with duplicates
        /// removed, so [5, 2, 5] gives [2, 5].
        /// </summary>
        private static int[] ExtractIds(object value) {
            var ids = new List<int>();
            var array = value as Array;
            if (array == null) throw new InvalidDataException("Unlock id list is invalid");
            foreach (var entry in array) {
                int number;
                if (!TryInt(entry, out number) || number <= 0) throw new InvalidDataException("Unlock id list contains an invalid id");
                ids.Add(number);
            }
            ids.Sort();
            var unique = new List<int>();
            int last = -1;
            foreach (var id in ids) if (id > 0 && id != last) { unique.Add(id); last = id; }
            return unique.ToArray();
        }

        private static void AddIds(List<int> ids, object value) {
            if (value == null) return;
            int direct;
            if (TryInt(value, out direct)) {
                ids.Add(direct);
                return;
            }

            var text = value as string;
            if (text != null) {
                foreach (string part in text.Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out direct)) ids.Add(direct);
                return;
            }

            var array = value as Array;
            if (array != null) {
                foreach (var entry in array) AddIds(ids, entry);
                return;
            }

            var map = AsDictionary(value);
            if (map != null) {
                if (TryInt(Get(map, "id"), out direct)) {
                    ids.Add(direct);
                    return;
                }
                foreach (KeyValuePair<string, object> entry in map) AddIds(ids, entry.Value);
            }
        }

        /// <summary>
        /// Bools are refused and ints pass directly. Other values, such as longs, decimals and
        /// numeric strings, are parsed as invariant integer text, so a decimal 3.5 formats as '3.5'
        /// and fails.
        /// </summary>
        private static bool TryInt(object value, out int number) {
            number = 0;
            if (value == null || value is bool) return false;
            if (value is int) { number = (int)value; return true; }
            return int.TryParse(ToStringValue(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Decodes LZString compressToBase64 output in two stages: base64 text becomes a string of
        /// 16-bit chars, and then a dictionary decoder reads that string bit by bit.
        /// </summary>
        private static class LzString {
            private const string Key = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

            /// <summary>
            /// Null or blank input yields the empty string; otherwise the length must be a multiple
            /// of four and every character must be in the alphabet.
            /// </summary>
            public static string DecompressFromBase64(string input) {
                if (input == null) return "";
                string source = input.Trim();
                if (source.Length == 0) return "";
                if ((source.Length & 3) != 0) throw new InvalidDataException("Base64 length is invalid");
                // Counts the trailing '=' characters, up to three.
                int padding = source.EndsWith("===", StringComparison.Ordinal) ? 3 : source.EndsWith("==", StringComparison.Ordinal) ? 2 : (source.EndsWith("=", StringComparison.Ordinal) ? 1 : 0);
                for (int i = 0; i < source.Length; i++) {
                    char ch = source[i];
                    // An "=" is allowed only in the one to three trailing padding positions.
                    if (Key.IndexOf(ch) < 0 || (ch == '=' && i < source.Length - padding)) throw new InvalidDataException("Base64 data is invalid");
                }

                var output = new StringBuilder();
                int byteCount = 0, current = 0;
                // Each four-character group yields three bytes, and every two bytes form one
                // 16-bit char. Because three is odd, the parity of byteCount tells whether a
                // high byte is waiting for its low half. For example, two groups give six bytes,
                // which make three chars. Padding decodes to zero bits, and a high byte still waiting
                // at the end is emitted with a zero low half: the stream's end code can lie in
                // either, and the zero bits after it are never read.
                for (int i = 0; i < source.Length; i += 4) {
                    // ValueAt maps '=' to 0, so padding adds only zero bits.
                    int a = ValueAt(source, i), b = ValueAt(source, i + 1), c = ValueAt(source, i + 2), d = ValueAt(source, i + 3);
                    int byte0 = (a << 2) | (b >> 4);
                    int byte1 = ((b & 15) << 4) | (c >> 2);
                    int byte2 = ((c & 3) << 6) | d;
                    if (byteCount % 2 == 0) {
                        output.Append((char)((byte0 << 8) | byte1));
                        // The third byte becomes the high half of a char that the next group's
                        // first byte completes.
                        current = byte2 << 8;
                    } else {
                        output.Append((char)(current | byte0));
                        output.Append((char)((byte1 << 8) | byte2));
                    }
                    byteCount += 3;
                }
                if (byteCount % 2 != 0) output.Append((char)current);
                return Decompress(output.ToString());
            }

            /// <summary>
            /// Returns 64 past the end of the string; '=' and any character outside the alphabet
            /// give 0.
            /// </summary>
            private static int ValueAt(string value, int index) {
                if (index >= value.Length) return 64;
                int key = Key.IndexOf(value[index]);
                return key < 0 || key == 64 ? 0 : key;
            }

            /// <summary>
            /// Codes 0 and 1 add a literal 8- or 16-bit char to the dictionary, code 2 ends the
            /// stream, and larger codes refer to earlier entries. Slots 0 to 2 are placeholders, so
            /// the first real entry is code 3 and dictSize starts at 4. The code width numBits
            /// starts at 3; each time enlargeIn reaches zero, enlargeIn resets to 2 raised to the
            /// old width and the width grows by one.
            /// </summary>
            private static string Decompress(string input) {
                // Empty input returns null, which ReadCompressedJson reports as a file that cannot
                // be decompressed.
                if (string.IsNullOrEmpty(input)) return null;
                var dictionary = new List<string>();
                for (int i = 0; i < 3; i++) dictionary.Add("");
                // Bits are read from each 16-bit char starting at its top bit, so the mask
                // Position starts at 32768.
                var data = new BitData { Value = input[0], Position = 32768, Index = 1 };
                int enlargeIn = 4, dictSize = 4, numBits = 3;
                string entry;
                // The first code is two bits wide. A 0 or 1 picks the width of the first literal;
                // anything else, including the end code 2, yields an empty result.
                switch (ReadBits(data, input, 2)) {
                    case 0: entry = CharFromCode(ReadBits(data, input, 8)); break;
                    case 1: entry = CharFromCode(ReadBits(data, input, 16)); break;
                    default: return "";
                }
                dictionary.Add(entry);
                string previous = entry;
                var result = new StringBuilder();
                EnsureOutputLength(result.Length + entry.Length);
                result.Append(entry);
                int operations = 0;
                while (true) {
                    // The loop count is capped at MaxJsonChars, so malformed input cannot keep the
                    // loop running without bound.
                    if (++operations > MaxJsonChars) throw new InvalidDataException("Compressed save is too complex");
                    int c = ReadBits(data, input, numBits);
                    if (c == 0) {
                        dictionary.Add(CharFromCode(ReadBits(data, input, 8)));
                        // c now refers to the literal just added, so the lookup below emits it.
                        c = dictSize++;
                        enlargeIn--;
                    } else if (c == 1) {
                        dictionary.Add(CharFromCode(ReadBits(data, input, 16)));
                        c = dictSize++;
                        enlargeIn--;
                    } else if (c == 2) {
                        return result.ToString();
                    }
                    // The width can grow here as well, because adding a literal used up one
                    // dictionary slot.
                    if (enlargeIn == 0) { enlargeIn = 1 << numBits; numBits++; }
                    // A code equal to dictSize names the entry being defined at this step, which
                    // is the previous entry plus its own first char; for example, previous 'ab'
                    // gives 'aba'.
                    if (c < dictionary.Count && dictionary[c] != null) entry = dictionary[c];
                    else if (c == dictSize) entry = previous + previous[0];
                    else throw new InvalidDataException("Compressed save dictionary is invalid");
                    EnsureOutputLength(result.Length + entry.Length);
                    result.Append(entry);
                    if (dictionary.Count > MaxJsonChars) throw new InvalidDataException("Compressed save dictionary is too large");
                    // Each step defines a new entry: the previous entry plus the first char of the
                    // current one.
                    dictionary.Add(previous + entry[0]);
                    dictSize++;
                    enlargeIn--;
                    previous = entry;
                    if (enlargeIn == 0) { enlargeIn = 1 << numBits; numBits++; }
                }
            }

            /// <summary>
            /// Builds the value least significant bit first: the first bit read has weight 1, the
            /// next 2, and so on, so the bits 1, 0, 1 give 5.
            /// </summary>
            private static int ReadBits(BitData data, string input, int count) {
                int bits = 0;
                for (int power = 1, max = 1 << count; power != max; power <<= 1) {
                    if (data.Exhausted) throw new InvalidDataException("Compressed save is truncated");
                    int bit = data.Value & data.Position;
                    data.Position >>= 1;
                    if (data.Position == 0) {
                        data.Position = 32768;
                        // Past the last char, Exhausted is set, so the next bit read throws
                        // instead of supplying zeros.
                        if (data.Index < input.Length) data.Value = input[data.Index++];
                        else { data.Value = '\0'; data.Exhausted = true; }
                    }
                    if (bit != 0) bits |= power;
                }
                return bits;
            }

            /// <summary>
            /// A negative length catches int overflow of the sum.
            /// </summary>
            private static void EnsureOutputLength(int length) {
                if (length < 0 || length > MaxJsonChars) throw new InvalidDataException("Decompressed save is too large");
            }

            /// <summary>
            /// Casts the code to one char; both 8- and 16-bit literals fit.
            /// </summary>
            private static string CharFromCode(int code) {
                return new string((char)code, 1);
            }

            /// <summary>
            /// Read cursor shared across ReadBits calls: the current char, a one-bit mask within
            /// it, the index of the next char and an end flag.
            /// </summary>
            private sealed class BitData {
                public char Value;
                public int Position, Index;
                public bool Exhausted;
            }
        }

        /// <summary>
        /// One indexed save slot: its number, its timestamp from the index, and the file path built
        /// from the number.
        /// </summary>
        private sealed class SaveSlot {
            public int Id;
            public double Timestamp;
            public string Path;
        }

        /// <summary>
        /// Manifest entry holding a locked and an unlocked item id; ValidatePair requires both ids
        /// and both quantities to be positive.
        /// </summary>
        private sealed class ItemPair {
            public readonly int Locked, Unlocked, LockedQuantity, UnlockedQuantity;
            public ItemPair(int locked, int unlocked) : this(locked, unlocked, 1, 1) { }
            public ItemPair(int locked, int unlocked, int lockedQuantity, int unlockedQuantity) { Locked = locked; Unlocked = unlocked; LockedQuantity = lockedQuantity; UnlockedQuantity = unlockedQuantity; }
        }
    }
}
