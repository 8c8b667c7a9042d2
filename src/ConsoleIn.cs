/*
 * Reads one line from standard input, or null once input ends.
 */
using System;

namespace JallaLin {
    public class ConsoleIn {
        public static string GetStringInput() {
            return Console.ReadLine();
        }
    }
}
