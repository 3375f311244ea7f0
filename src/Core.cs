using System.IO;

namespace TreasureOfNadiaTrainer {
    internal static class Core {
        /// <summary>
        /// Returns the bytes of the resource bundled in the exe under this name; a missing one is
        /// bad data.
        /// </summary>
        public static byte[] Resource(string name) {
            using (var stream = typeof(Core).Assembly.GetManifestResourceStream(name)) {
                if (stream == null) throw new InvalidDataException("Resource " + name + " is missing");
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// A file larger than maxBytes is refused before it is read.
        /// </summary>
        public static byte[] ReadBounded(string path, int maxBytes) {
            if (new FileInfo(path).Length > maxBytes) throw new InvalidDataException(Path.GetFileName(path) + " is too large");
            return File.ReadAllBytes(path);
        }
    }
}
