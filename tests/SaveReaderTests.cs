/*
 * Tests SaveReader.Read, which takes either a game folder as its first argument or a save folder
 * as its second. Its result's ToString lists the CG, Scene, 人物卡 and Booty Call counts with a slot
 * label. Each test builds its saves in a fresh temporary folder through Saves, so tests share no
 * files. Valid saves are expected to give the counts of the newest slot with the matching title.
 * Missing or empty folders are expected to give all-zero counts, and malformed saves an
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TreasureOfNadiaTrainer.Tests {
    public class SaveReaderTests {
        /// <summary>
        /// Expected whenever there is no slot to read: every count is zero and the label is 新存档
        /// rather than 最新存档.
        /// </summary>
        private const string NewSave = "CG 0 / 33 · Scene 0 / 118 · 人物卡 0 / 13 · Booty Call 0 / 12 · 新存档";

        [Fact]
        public void CountsTheNewestSlotOfTheGameFolder() {
            // The game folder holds both www/save and save, and the save folder passed to Read is
            // empty, so the game folder decides which saves are read.
            var game = Saves.Folder();
            var save = Directory.CreateDirectory(Path.Combine(game, "www", "save")).FullName;
            var other = Directory.CreateDirectory(Path.Combine(game, "save")).FullName;
            // The plain save folder carries the newest timestamp, 900, yet the expected counts
            // come from www/save, so www/save must be the one read.
            Saves.Write(other, "global.rpgsave", Saves.Global(Saves.Entry(900)));
            Saves.Write(other, "file1.rpgsave", Saves.Slot(Saves.Switches(), "{}"));
            // In www/save, slot 2 (timestamp 200) is newer than slot 1 (100), so slot 2's switches
            // and items give the expected counts.
            Saves.Write(save, "global.rpgsave", Saves.Global(Saves.Entry(100), Saves.Entry(200)));
            Saves.Write(save, "file1.rpgsave", Saves.Slot(Saves.Switches(1), "{\"1\":1}"));
            // CG 1 held locked, CG 2 unlocked, CG 3 at 0; 人物卡 34 unlocked; scenes 1, 2 and 118; Booty Calls 201 and 212.
            const string items = "{\"1\":1,\"102\":2,\"3\":0,\"134\":1}";
            var switches = Saves.Switches(1, 2, 118, 201, 212);
            const string expected = "CG 2 / 33 · Scene 3 / 118 · 人物卡 1 / 13 · Booty Call 2 / 12 · 最新存档";

            Saves.Write(save, "file2.rpgsave", Saves.Slot(switches, items));
            Assert.Equal(expected, SaveReader.Read(game, "").ToString());
            // The same switch array wrapped in an object with "@c" and "@a" keys must give the
            // same counts, so both shapes of switches._data have to be read.
            Saves.Write(save, "file2.rpgsave", Saves.Slot("{\"@c\":3,\"@a\":" + switches + "}", items));
            Assert.Equal(expected, SaveReader.Read(game, "").ToString());
        }

        [Fact]
        public void NewSavesReadAsZeros() {
            // A folder that does not exist, an empty folder and an index with no entries must all
            // read as a new save instead of throwing.
            Assert.Equal(NewSave, SaveReader.Read("", Path.Combine(Saves.Folder(), "missing")).ToString());
            var empty = Saves.Folder();
            Assert.Equal(NewSave, SaveReader.Read("", empty).ToString());
            Saves.Write(empty, "global.rpgsave", Saves.Global());
            Assert.Equal(NewSave, SaveReader.Read("", empty).ToString());
        }

        [Fact]
        public void BadSavesAreRefused() {
            // Slot files with no global.rpgsave beside them must be refused.
            var noIndex = Saves.Folder();
            Saves.Write(noIndex, "file1.rpgsave", Saves.Slot(Saves.Switches(), "{}"));
            Assert.Throws<InvalidDataException>(() => SaveReader.Read("", noIndex));

            var otherGame = Saves.Folder();
            // An index entry whose title differs from the default in Saves.Entry is refused, even
            // though a slot file is present.
            Saves.Write(otherGame, "global.rpgsave", Saves.Global(Saves.Entry(100, "Another Game")));
            Saves.Write(otherGame, "file1.rpgsave", Saves.Slot(Saves.Switches(), "{}"));
            Assert.Throws<InvalidDataException>(() => SaveReader.Read("", otherGame));

            // A slot whose _versionId is 1 and a slot whose map group is tagged Game_Event instead
            // of Game_Map are each refused.
            foreach (var slot in new[] {
                Saves.Slot(Saves.Switches(), "{}", 1),
                Saves.Slot(Saves.Switches(), "{}").Replace("Game_Map", "Game_Event")
            }) {
                var folder = Saves.Folder();
                Saves.Write(folder, "global.rpgsave", Saves.Global(Saves.Entry(100)));
                Saves.Write(folder, "file1.rpgsave", slot);
                Assert.Throws<InvalidDataException>(() => SaveReader.Read("", folder));
            }

            var garbled = Saves.Folder();
            Saves.Write(garbled, "global.rpgsave", Saves.Global(Saves.Entry(100)));
            // Text that was never compressed must be refused too.
            File.WriteAllText(Path.Combine(garbled, "file1.rpgsave"), "not a save!");
            Assert.Throws<InvalidDataException>(() => SaveReader.Read("", garbled));
        }

        [Fact]
        public void TheNewestSlotOfThisGameWins() {
            var folder = Saves.Folder();
            // Slot n holds n CGs; slot 6 is indexed but has no file.
            Saves.Write(folder, "global.rpgsave", Saves.Global(Saves.Entry(100), Saves.Entry(300), Saves.Entry(300),
                Saves.Entry(500, "Another Game"), Saves.Entry(0), Saves.Entry(900)));
            for (int slot = 1; slot <= 5; slot++) {
                // Slot n's items are ids 1 to n, each at quantity 1, so slot 3 gives
                // {"1":1,"2":1,"3":1}.
                var items = "{" + string.Join(",", Enumerable.Range(1, slot).Select(id => "\"" + id + "\":1")) + "}";
                Saves.Write(folder, "file" + slot + ".rpgsave", Saves.Slot(Saves.Switches(), items));
            }
            // CG 2 means slot 2 was read. It ties slot 3 at 300 and wins as the lower number. Slot
            // 4 has another title, slot 5 has no timestamp, and slot 6 has no file.
            Assert.StartsWith("CG 2 / 33 ·", SaveReader.Read("", folder).ToString());
        }

        [Fact]
        public void EveryPaddingOfTheCompressedSaveDecodes() {
            // seen[p] records that a slot whose compressed text ends in p '=' characters has been
            // read; p runs from 0 to 3, hence four entries.
            var seen = new bool[4];
            var folder = Saves.Folder();
            Saves.Write(folder, "global.rpgsave", Saves.Global(Saves.Entry(100)));
            // Each pass lengthens a _note field in the timer group by one x, which shifts the
            // compressed length; the loop ends once all four counts are seen or after 64 tries.
            for (int filler = 0; filler < 64 && Array.IndexOf(seen, false) >= 0; filler++) {
                var compressed = Saves.Write(folder, "file1.rpgsave", Saves.Slot(Saves.Switches(5, 203), "{\"7\":1,\"140\":1}").Replace("\"@\":\"Game_Timer\"", "\"@\":\"Game_Timer\",\"_note\":\"" + new string('x', filler) + "\""));
                int padding = compressed.Length - compressed.TrimEnd('=').Length;
                // A padding count already checked is skipped, so Read runs once per count.
                if (seen[padding]) continue;
                seen[padding] = true;
                // The same counts must come out whatever the padding of the compressed text.
                Assert.Equal("CG 1 / 33 · Scene 1 / 118 · 人物卡 1 / 13 · Booty Call 1 / 12 · 最新存档", SaveReader.Read("", folder).ToString());
            }
            // Fails if 64 fillers did not produce every padding count from 0 to 3.
            Assert.DoesNotContain(false, seen);
        }
    }
}
