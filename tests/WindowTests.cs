/*
 * Drives ReferenceStyleForm as a user would. ReadInWindow types a folder into saveFolder, clicks
 * read and returns the text of result. The tests compare that text with the counts, or with
 * UnknownDetail and a reason when the save is bad.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TreasureOfNadiaTrainer.Tests {
    public class WindowTests {
        private static string ReadInWindow(string saveFolder) {
            using (var form = new ReferenceStyleForm()) {
                // The form is shown first because PerformClick raises Click only when the button
                // can be selected, which requires it to be visible.
                form.Show();
                // searchAllChildren is true, so nested controls are found; [0] throws if no
                // control has that name.
                form.Controls.Find("saveFolder", true)[0].Text = saveFolder;
                ((Button)form.Controls.Find("read", true)[0]).PerformClick();
                return form.Controls.Find("result", true)[0].Text;
            }
        }

        [Fact]
        public void ShowsTheCountsOfTheSaveFolder() {
            var folder = Saves.Folder();
            Saves.Write(folder, "global.rpgsave", Saves.Global(Saves.Entry(100)));
            Saves.Write(folder, "file1.rpgsave", Saves.Slot(Saves.Switches(3, 4, 210), "{\"101\":1,\"2\":1}"));
            Assert.Equal("CG 2 / 33 · Scene 2 / 118 · 人物卡 0 / 13 · Booty Call 1 / 12 · 最新存档", ReadInWindow(folder));
        }

        [Fact]
        public void ShowsDashesAndTheReasonForABadSave() {
            var folder = Saves.Folder();
            Saves.Write(folder, "file1.rpgsave", Saves.Slot(Saves.Switches(), "{}"));
            // Without global.rpgsave, the window shows UnknownDetail followed by the reason after
            // " · " instead of letting the exception escape.
            Assert.Equal(SaveReader.UnknownDetail + " · Save files exist without global.rpgsave", ReadInWindow(folder));
        }
    }
}
