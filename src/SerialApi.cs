/*
 * Writes a block to the running app's EEPROM over Serial with a one-byte additive checksum, and
 * retries up to tries times. Each try resends the command line, the data and the sum.
 */
using System;

namespace JallaLin {
    public class SerialApi {
        /* !wr <addr> <len>\r\n, the bytes, then their sum; the app answers 0x14 0x10, or 0x15 on a bad sum */
        public bool WriteEeprom(Serial com, int addr, byte[] data, int tries = 5) {
            // The sum wraps modulo 256, so bytes 200 and 100 give 44.
            byte sum = 0;
            foreach(byte b in data)
                sum += b;

            for(int t=0; t<tries; t+=1) {
                Console.WriteLine("sent: !wr " + addr + " " + data.Length);
                com.SendString("!wr " + addr + " " + data.Length + "\r\n");
                foreach(byte b in data)
                    com.SendByte(b);
                com.SendByte(sum);

                // A timeout or an unexpected byte lands in the catch, which discards unread input
                // so that a late reply is not taken as the answer to the next try.
                try {
                    com.WaitForResponse();
                    com.ExpectResponse(new Hex("0x14"));
                    com.WaitForResponse();
                    com.ExpectResponse(new Hex("0x10"));
                    return true;
                } catch {
                    com.Flush();
                    continue;
                }
            }
            return false;
        }
    }
}
