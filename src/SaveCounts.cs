using System.Globalization;

namespace TreasureOfNadiaTrainer {
    /// <summary>
    /// The unlocks of one save, shown in the layout of SaveReader.UnknownDetail with the counts in
    /// place of the dashes, followed by the suffix.
    /// </summary>
    public sealed class SaveCounts {
        private readonly int cg, scene, card, bootyCall;
        private readonly string suffix;

        public SaveCounts(int cg, int scene, int card, string suffix) : this(cg, scene, card, 0, suffix) { }

        public SaveCounts(int cg, int scene, int card, int bootyCall, string suffix) {
            this.cg = cg; this.scene = scene; this.card = card; this.bootyCall = bootyCall; this.suffix = suffix;
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "CG {0} / {1} · Scene {2} / {3} · 人物卡 {4} / {5} · Booty Call {6} / {7}{8}",
                cg, SaveReader.CGTotal, scene, SaveReader.SceneTotal, card, SaveReader.CardTotal, bootyCall, SaveReader.BootyTotal, suffix);
        }
    }
}
