/*
 * Writes each string as one line and replaces any existing file at path.
 */
using System.IO;

namespace JallaLin {
    public class Writer {
        public static void WriteLines(string[] lines, string path) {
            File.WriteAllLines(path, lines);
        }
    }
}
