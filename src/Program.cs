/*
 * Starts the Windows Forms application with visual styles and GDI text rendering, showing
 * ReferenceStyleForm as its main window.
 */
using System;
using System.Windows.Forms;

namespace TreasureOfNadiaTrainer {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ReferenceStyleForm());
        }
    }
}
