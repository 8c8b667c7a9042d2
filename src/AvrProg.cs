/*
 * Drives a byte-level serial bootloader exchange: it syncs with the device, then for each 256-byte
 * page it sends the page address and then the page data, retrying each step a fixed number of
 * times. Every command ends with 0x20, and every reply checked here starts with 0x14 and ends with
 * 0x10. On any mismatch or exception the input is flushed and the command is sent again. JntProg
 * and SerProg inherit these steps, along with the curr_page and page_count fields that each
 * Program call updates as it walks the pages.
 */
using System;
using System.Threading;

namespace JallaLin {
    public class AvrProg {
        protected int SYNC_TRIES = 10;
        protected int PROG_TRIES = 5;

        /// <summary>
        /// Both are set at the start of each Program call and before each page, so they record how
        /// far the current run has got.
        /// </summary>
        protected int curr_page = 0;
        protected int page_count = 0;

        public bool Program(AvrImage avrImg, Serial com, char target) {
            if(!SyncBootloader(com)) {
                return false;
            }

            Hex[] checksums = new Hex[avrImg.PageCount];
            page_count = avrImg.PageCount;

            for(int i=0; i<avrImg.PageCount; i+=1) {
                curr_page = i;
                // Addresses advance by 128 per 256-byte page, so page 3 is sent as 384 (0x0180).
                // The ushort cast keeps only 16 bits of the product.
                if(!SendAddress(com, (ushort)(i*128))) return false;
                // If an address or a page still fails after all retries, the whole run aborts and
                // no later pages are sent.
                if(!ProgramPage(com, target, avrImg.GetPaddedPage(i))) return false;
                checksums[i] = new Hex(avrImg.GetPageCksum(i));
            }

            return true;
        }

        public void PrepResetButton() {
            Console.WriteLine();
            Console.WriteLine("hold reset, hit enter, release reset");
            // ReadKey returns on any key, not only Enter, and does not echo it.
            Console.ReadKey(true);
        }

        protected bool SyncBootloader(Serial com) {
            for(int syncs=0; syncs<SYNC_TRIES; syncs+=1) {
                Console.WriteLine("sent: 0x75 0x20");
                com.SendByte(0x75);
                com.SendByte(0x20);
                // The 500 ms pause lets the reply arrive before its bytes are checked.
                Thread.Sleep(500);

                try {
                    com.ExpectResponse(new Hex("0x14"));
                    com.ExpectResponse(new Hex("0x1E"));
                    com.ExpectResponse(new Hex("0x97"));
                    // The two-argument form accepts either byte in this position, so two different
                    // replies both pass the sync.
                    com.ExpectResponse(new Hex("0x03"), new Hex("0x05"));
                    com.ExpectResponse(new Hex("0x10"));
                    Console.WriteLine("connection synced");
                    Console.WriteLine();
                    return true;
                } catch {
                    // Leftover bytes from a bad reply are discarded, so they cannot be read as the
                    // answer to the next attempt.
                    com.Flush();
                    continue;
                }
            }
            Console.WriteLine("cannot sync device");
            return false;
        }

        protected bool SendAddress(Serial com, UInt16 addrs) {
            // The address is split into two bytes and sent low byte first: page 3, address 0x0180,
            // goes out as 0x55 0x80 0x01 0x20.
            Hex hi_addrs = new Hex((byte)(addrs>>8));
            Hex lo_addrs = new Hex((byte)(addrs&0xFF));

            for(int tries=0; tries<PROG_TRIES; tries+=1) {
                Console.WriteLine("sent: " + new Hex(0x55) + " " + lo_addrs + " " + hi_addrs + " " + new Hex("0x20"));

                com.SendByte(0x55);
                com.SendByte(lo_addrs.GetByte());
                com.SendByte(hi_addrs.GetByte());
                com.SendByte(0x20);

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

        protected bool ProgramPage(Serial com, char target, Hex[] data) {
            // Data over 256 bytes is refused at once; shorter data is sent with its real length.
            if(data.Length > 256) return false;

            // Unlike the address, the length goes out high byte first, so a full page is sent as
            // 0x01 0x00.
            byte hi_len = (byte)(data.Length>>8);
            byte lo_len = (byte)(data.Length&0xFF);

            // The <= bound allows PROG_TRIES + 1 attempts, six with the default, against five in
            // SendAddress and DownloadPage.
            for(int tries=0; tries<=PROG_TRIES; tries+=1) {
                if(tries==0) Console.WriteLine("sent: ");
                else Console.WriteLine("RETRY" + tries + ": ");

                Console.Write(new Hex(0x64) + " ");
                Console.Write(new Hex(hi_len) + " ");
                Console.Write(new Hex(lo_len) + " ");
                Console.Write(new Hex(target) + " ");
                Console.WriteLine();

                com.SendByte(0x64);
                com.SendByte(hi_len);
                com.SendByte(lo_len);
                // The target character is sent as its character code, for example 'F' or 'E' from
                // App.
                com.SendByte((byte)target);
                foreach(Hex hex in data) {
                    Console.Write(hex + " ");
                    com.SendByte(hex.GetByte());
                }
                com.SendByte(0x20);
                Console.Write(new Hex(0x20) + " ");
                Console.WriteLine();

                try {
                    com.WaitForResponse(500);
                    com.ExpectResponse(new Hex("0x14"));
                    com.WaitForResponse(500);
                    com.ExpectResponse(new Hex("0x10"));
                    return true;
                } catch {
                    com.Flush();
                    continue;
                }
            }
            Console.WriteLine("FAIL");
            return false;
        }

        /// <summary>
        /// Reads length bytes back from the device with the 0x74 command. After the 0x14 reply it
        /// collects exactly length bytes, then requires a closing 0x10. A failed reply at either
        /// end restarts the whole command, and null is returned after PROG_TRIES failures.
        /// </summary>
        protected Hex[] DownloadPage(Serial com, char target, UInt16 length) {
            Hex hi_len = new Hex((byte)(length>>8));
            Hex lo_len = new Hex((byte)(length&0xFF));

            for(int tries=0; tries<PROG_TRIES; tries+=1) {
                Console.WriteLine("sent: " + new Hex("0x74") + " " + hi_len + " " + lo_len + " " + new Hex("0x20"));
                com.SendByte(0x74);
                com.SendByte(hi_len.GetByte());
                com.SendByte(lo_len.GetByte());
                com.SendByte((byte)target);
                com.SendByte(0x20);

                try {
                    com.WaitForResponse();
                    com.ExpectResponse(new Hex("0x14"));
                } catch {
                    com.Flush();
                    continue;
                }

                ArrayList<Hex> data = new ArrayList<Hex>();
                Console.WriteLine("recv: ");
                for(int n=length; n>0; n-=1) {
                    com.WaitForResponse();
                    Hex curr = com.NextHex();
                    data.Add(curr);
                    Console.Write(curr + " ");
                }
                Console.WriteLine();

                try {
                    com.WaitForResponse();
                    com.ExpectResponse(new Hex("0x10"));
                } catch {
                    com.Flush();
                    continue;
                }

                return data.ToArray();
            }
            return null;
        }
    }
}
