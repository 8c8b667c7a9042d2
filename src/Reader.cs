/*
 * Static wrappers over File.Exists and File.ReadAllLines, which throws when the file is missing.
 */
using System.IO;

namespace JallaLin {
    public class Reader {
        public static bool FileExists(string path) {
            return File.Exists(path);
        }

        public static string[] ReadLines(string path) {
            return File.ReadAllLines(path);
        }
    }
}
