/*
 * Parses a base-16 string, such as "1F", into one byte.
 */
using System;

namespace JallaLin {
    public class Binary {
        public static byte HexPairToByte(string pair) {
            return Convert.ToByte(pair, 16);
        }
    }
}
