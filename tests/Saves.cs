/*
 * Builds save folders for the tests by assembling JSON text through string concatenation, both for
 * the global.rpgsave index and for one slot. Write pipes that JSON through the Node script
 * stubs/compress.js and stores the compressed output under a name in a folder made by Folder. The
 * script's path is looked up once, when the class is first used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace TreasureOfNadiaTrainer.Tests {
    /// <summary>
    /// Makes save folders as the game would, through the game's stand-in in stubs/.
    /// </summary>
    internal static class Saves {
        /// <summary>
        /// FindScript runs in the static initializer, so a missing script surfaces as a
        /// TypeInitializationException on the first call into Saves.
        /// </summary>
        private static readonly string Script = FindScript();

        private static string FindScript() {
            // Walks from the test assembly's directory up through every parent, so the stubs
            // folder is found however deep the build output sits below it.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent) {
                var script = Path.Combine(dir.FullName, "stubs", "compress.js");
                if (File.Exists(script)) return script;
            }
            throw new FileNotFoundException("stubs/compress.js");
        }

        public static string Folder() {
            // A GUID in "N" format, 32 hex digits, keeps each folder unique, so tests never see
            // one another's files.
            var path = Path.Combine(Path.GetTempPath(), "saves-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Compresses JSON with the stand-in and writes it to folder/name; returns the compressed text.</summary>
        public static string Write(string folder, string name, string json) {
            // The script path is quoted so that a path containing spaces stays one argument to
            // node.
            var start = new ProcessStartInfo("node", "\"" + Script + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (var process = Process.Start(start)) {
                // The JSON goes to the underlying stream as UTF-8 bytes rather than through the
                // text writer, whose encoding follows the console default.
                var bytes = Encoding.UTF8.GetBytes(json);
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                // Closing stdin gives the script its end of input; without it, ReadToEnd below
                // would wait forever.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the script while the test waits for it to exit.
                var compressed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit throws before anything is written, so a failed run never leaves a
                // slot file.
                if (process.ExitCode != 0) throw new InvalidOperationException("the stand-in failed");
                File.WriteAllText(Path.Combine(folder, name), compressed);
                return compressed;
            }
        }

        /// <summary>A global.rpgsave entry; a timestamp of 0 leaves the time out.</summary>
        public static string Entry(long timestamp, string title = "Treasure of Nadia") {
            // For example, Entry(100, "X") gives {"globalId":"RPGMV","title":"X","timestamp":100},
            // while Entry(0, "X") drops the timestamp key.
            return "{\"globalId\":\"RPGMV\",\"title\":\"" + title + "\"" + (timestamp > 0 ? ",\"timestamp\":" + timestamp : "") + "}";
        }

        public static string Global(params string[] entries) {
            // The leading null fills index 0, so the k-th entry lines up with filek.rpgsave;
            // Global() with no entries gives [null].
            return "[null" + string.Concat(entries.Select(entry => "," + entry)) + "]";
        }

        /// <summary>A switches._data array with the given switches on.</summary>
        public static string Switches(params int[] on) {
            // Ids 0 to 212 make 213 elements. Index 0 is always null, and ids in on outside 1 to
            // 212 are ignored. For example, Switches(2) gives [null,false,true,false,...].
            return "[" + string.Join(",", Enumerable.Range(0, 213).Select(id => id == 0 ? "null" : on.Contains(id) ? "true" : "false")) + "]";
        }

        /// <summary>A slot's JSON with the ten groups; items maps item ids to quantities.</summary>
        public static string Slot(string switchData, string items, int versionId = 26456495) {
            // Every group carries an "@" class tag. switchData and items are inserted as raw JSON,
            // which lets callers pass the "@c"/"@a" wrapped switches. The default versionId is
            // accepted by Read, while 1 is refused.
            return "{\"system\":{\"@\":\"Game_System\",\"_versionId\":" + versionId + "},\"screen\":{\"@\":\"Game_Screen\"},\"timer\":{\"@\":\"Game_Timer\"}," +
                "\"switches\":{\"@\":\"Game_Switches\",\"_data\":" + switchData + "},\"variables\":{\"@\":\"Game_Variables\"}," +
                "\"selfSwitches\":{\"@\":\"Game_SelfSwitches\"},\"actors\":{\"@\":\"Game_Actors\"}," +
                "\"party\":{\"@\":\"Game_Party\",\"_items\":" + items + "},\"map\":{\"@\":\"Game_Map\"},\"player\":{\"@\":\"Game_Player\"}}";
        }
    }
}
