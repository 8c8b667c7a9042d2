/*
 * Uploads a JntImage over the serial port as a series of memory writes through SerialApi, not as
 * bootloader pages. It wakes the device and writes each padded page in chunks at BootAddr plus the
 * byte offset. It then writes the 12-byte metadata block at 120000 and the per-page checksums at
 * 120500, both offset by BootAddr. The force flag first writes zeros from 121000 on, and turning
 * program off skips the page data while still writing the metadata and checksums. Any failed write
 * prints a message and returns false.
 */
using System;
using System.Threading;

namespace JallaLin {
    public class SerProg: JntProg, ISerProg {
        public bool program = true;
        public bool force = false;
        private const int TRIES = 5;
        private const int CHUNK_SIZE = 64;

        public bool Program(JntImage jntImg, Serial com) {
            /* 
               
            writes are done in 64 byte chunks.
            that means that a page of 256 bytes is divided into 4, 64 byte flashes

            host sends !wake\r\n before writing

            app will attempt to write up to TRIES times before failing
             
            */

            SerialApi api = new SerialApi();
            com.SendString("!wake\r\n");
            Console.WriteLine("sent: !wake\\r\\n");
            Thread.Sleep(100);

            byte[] checksums = new byte[jntImg.PageCount];
            page_count = jntImg.PageCount;

            for(int i=0; i<jntImg.PageCount; i+=1) {
                curr_page = i;
                Hex[] page = jntImg.GetPaddedPage(i);

                /* 256 byte page, 64 byte chunks - 4 chunks per page */
                for(int j=0; j<4; j+=1) {
                    int off = CHUNK_SIZE*j;
                    // Page 2, chunk 3 with BootAddr 0 is written at 512 + 192 = 704.
                    int adr = i*256 + off + jntImg.BootAddr;
                    byte cks = 0;
                    byte[] chk = new byte[CHUNK_SIZE];
                    for(int k=0; k<CHUNK_SIZE; k+=1) {
                        Hex dat = page[off+k];
                        chk[k] = dat.GetByte();
                        cks += dat.GetByte();
                    }
                    // With program off, no page data is written, but checksums are still collected
                    // for the table written later.
                    if(program) if(!api.WriteEeprom(com, adr, chk, TRIES)) {
                        Console.WriteLine("SerProg.Program(): error flashing"); return false;
                    }
                }
                checksums[i] = jntImg.GetPageCksum(i);
            }

            byte[] pages = ToBytePair(jntImg.PageCount);
            byte[] appid = ToBytePair(jntImg.AppID);
            byte[] vers = ToBytePair(jntImg.Version);
            byte[] pcbid = ToBytePair(jntImg.PcbID);
            byte[] flgs = ToBytePair(jntImg.Flags);
            byte[] zero = ToBytePair(0);

            // The || chain stops at the first failed write, so the fields after it are not
            // attempted.
            if(force) {

                if(!api.WriteEeprom(com, 121000 + jntImg.BootAddr, zero, TRIES) 
                    || !api.WriteEeprom(com, 121002 + jntImg.BootAddr, zero, TRIES) 
                    || !api.WriteEeprom(com, 121004 + jntImg.BootAddr, zero, TRIES) 
                    || !api.WriteEeprom(com, 121006 + jntImg.BootAddr, zero, TRIES) 
                    || !api.WriteEeprom(com, 121008 + jntImg.BootAddr, zero, TRIES) 
                    || !api.WriteEeprom(com, 121008 + jntImg.BootAddr, zero, TRIES)) {
                    Console.WriteLine("SerProg.Program(): error write 121,000");
                    return false;
                }
            }

            /* write eeprom meta data */
            if(!api.WriteEeprom(com, 120000 + jntImg.BootAddr, pages, TRIES) 
                || !api.WriteEeprom(com, 120002 + jntImg.BootAddr, appid, TRIES) 
                || !api.WriteEeprom(com, 120004 + jntImg.BootAddr, pcbid, TRIES) 
                || !api.WriteEeprom(com, 120006 + jntImg.BootAddr, vers, TRIES) 
                || !api.WriteEeprom(com, 120008 + jntImg.BootAddr, flgs, TRIES) 
                || !api.WriteEeprom(com, 120010 + jntImg.BootAddr, zero, TRIES)) {
                Console.WriteLine("SerProg.Program(): error write 120,000");
                return false;
            }

            int count = 0;
            // Sends the checksum table in chunks of up to 64 bytes. Each pass copies the
            // remainder, cuts it to 64 and drops that many bytes from checksums. count advances
            // only after a full chunk, and only the last chunk can be short. 150 pages write 64
            // bytes at 120500, 64 at 120564 and 22 at 120628.
            while(checksums.Length>0) {
                byte[] chk = Helper.Subset<byte>(checksums, 0, checksums.Length);
                if(checksums.Length>CHUNK_SIZE) {
                    chk = Helper.Subset<byte>(chk, 0, CHUNK_SIZE);
                }
                checksums = Helper.Subset<byte>(checksums, chk.Length, checksums.Length);
                if(!api.WriteEeprom(com, 120500 + count*CHUNK_SIZE + jntImg.BootAddr, chk)) {
                    Console.WriteLine("SerProg.Program(): error checksum"); return false;
                }
                if(chk.Length==CHUNK_SIZE) count+=1;
            }
            return true;
        }
    }
}
