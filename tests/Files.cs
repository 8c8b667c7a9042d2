using System;
using System.IO;

namespace JallaLin.Tests {
    public static class Files {
        /* app.hex holds 288 bytes, byte i being i*7+3: two pages, the second padded with zeros */
        public static string Data(string name) {
            // Test data sits next to the built test assembly.
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        public static string Temp(string text) {
            // Each call gives a new file, which is not deleted afterwards.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }
    }
}
