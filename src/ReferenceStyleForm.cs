using System;
using System.Drawing;
using System.Windows.Forms;

namespace TreasureOfNadiaTrainer {
    /// <summary>
    /// The main window: reads the saves when it opens and at each click of 读取. An empty save
    /// folder means the saves are found from the game folder.
    /// </summary>
    public sealed class ReferenceStyleForm : Form {
        private readonly TextBox gameFolder, saveFolder;
        private readonly Label result;

        public ReferenceStyleForm() {
            Text = "存档解锁统计";
            ClientSize = new Size(640, 130);
            Controls.Add(new Label { Text = "游戏目录", Location = new Point(12, 15), AutoSize = true });
            gameFolder = new TextBox { Name = "gameFolder", Text = Application.StartupPath, Location = new Point(90, 12), Width = 538 };
            Controls.Add(gameFolder);
            Controls.Add(new Label { Text = "存档目录", Location = new Point(12, 45), AutoSize = true });
            saveFolder = new TextBox { Name = "saveFolder", Location = new Point(90, 42), Width = 452 };
            Controls.Add(saveFolder);
            var read = new Button { Name = "read", Text = "读取", Location = new Point(552, 40), Width = 76 };
            read.Click += (sender, e) => ReadSaves();
            Controls.Add(read);
            result = new Label { Name = "result", Location = new Point(12, 78), Size = new Size(616, 44) };
            Controls.Add(result);
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            ReadSaves();
        }

        /// <summary>
        /// A save that can't be read shows UnknownDetail and the reason; for a manifest that fails
        /// to load, the reason is the one inside the type initializer's exception.
        /// </summary>
        private void ReadSaves() {
            try {
                result.Text = SaveReader.Read(gameFolder.Text, saveFolder.Text).ToString();
            } catch (Exception exception) {
                var reason = exception is TypeInitializationException && exception.InnerException != null ? exception.InnerException : exception;
                result.Text = SaveReader.UnknownDetail + " · " + reason.Message;
            }
        }
    }
}
