/*
 * Wraps one byte, built from an int or from a hex string with an optional lower-case 0x, and
 * prints it as 0x plus two upper-case digits.
 */
using System;

namespace JallaLin {
    public class Hex {
        private byte value;

        public Hex(int value) {
            // The cast keeps only the low eight bits, so 0x1FF and -1 both become 0xFF.
            this.value = (byte)value;
        }

        public Hex(string hex) {
            if(hex.StartsWith("0x"))
                hex = hex.Substring(2);
            this.value = Binary.HexPairToByte(hex);
        }

        public byte GetByte() {
            return value;
        }

        public override string ToString() {
            // X2 pads to two digits, so 10 prints as 0x0A.
            return "0x" + value.ToString("X2");
        }

        public static byte[] ToByteArray(Hex[] hexes) {
            byte[] bytes = new byte[hexes.Length];
            for(int i=0; i<hexes.Length; i+=1)
                bytes[i] = hexes[i].GetByte();
            return bytes;
        }
    }
}
