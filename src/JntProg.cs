/*
 * Adds the JNT upload. After the pages it writes a metadata block holding the page count,
 * application id, board id, version and flags, each as a big-endian pair, then two zero bytes,
 * followed by one checksum byte per page. The HTTP path writes through HttpApi at byte addresses
 * offset by BootAddr, while the serial path reuses the AvrProg bootloader steps. Every write is
 * checked, and the first failure ends the run with false.
 */
using System;


namespace JallaLin {
    public class JntProg: AvrProg, IJntProg {
        /// <summary>
        /// Keeps only the low 16 bits, high byte first: 300 gives {0x01, 0x2C}.
        /// </summary>
        protected byte[] ToBytePair(int number) {
            byte msb = (byte)(number>>8);
            byte lsb = (byte)(number&0xFF);
            return new byte[]{msb,lsb};
        }

        public bool Program(JntImage jntImg, string ip) {
            int map = jntImg.BootAddr;
            HttpApi api = new HttpApi(ip, 1);

            byte[] checksums = new byte[jntImg.PageCount];
            page_count = jntImg.PageCount;

            for(int i=0; i<jntImg.PageCount; i+=1) {
                curr_page = i;
                Hex[] page = jntImg.GetPaddedPage(i);
                checksums[i] = jntImg.GetPageCksum(i);

                byte[] lb = Hex.ToByteArray(page);
                // Each padded page goes to BootAddr + i*256, so page 2 with BootAddr 0 starts at
                // 512.
                if(!api.WriteEeprom(map + (i*256), lb))
                    return false;
            }

            /* write meta-data */
            bool result =
                api.WriteEeprom(map + (0x01D4C0 +0x0000), ToBytePair(jntImg.PageCount))
                && api.WriteEeprom(map + (0x01D4C0 +0x0002), ToBytePair(jntImg.AppID))
                && api.WriteEeprom(map + (0x01D4C0 +0x0004), ToBytePair(jntImg.PcbID))
                && api.WriteEeprom(map + (0x01D4C0 +0x0006), ToBytePair(jntImg.Version))
                && api.WriteEeprom(map + (0x01D4C0 +0x0008), ToBytePair(jntImg.Flags))
                && api.WriteEeprom(map + (0x01D4C0 +0x000A), new byte[2]{0x00, 0x00})
                && api.WriteEeprom(map + (0x01D6B4 +0x0000), checksums);

            // The chain above stops at the first failed write. Its offsets 0x01D4C0 and 0x01D6B4
            // equal the 120000 and 120500 that SerProg uses.
            if(!result) return false;
            return true;
        }

        public bool Program(JntImage jntImg, Serial com, char target) {
            if(!SyncBootloader(com)) return false;

            Hex[] checksums = new Hex[jntImg.PageCount];
            page_count = jntImg.PageCount;

            for(int i=0; i<jntImg.PageCount; i+=1) {
                curr_page = i;
                // Pages are addressed as in AvrProg, 128 address units per 256-byte page; BootAddr
                // is not used on this path.
                if(!SendAddress(com, (ushort)(i*128))) return false;
                if(!ProgramPage(com, target, jntImg.GetPaddedPage(i))) return false;
                checksums[i] = new Hex(jntImg.GetPageCksum(i));
            }

            /* write meta-data */
            byte[] pages = ToBytePair(jntImg.PageCount);
            byte[] appid = ToBytePair(jntImg.AppID);
            byte[] vers = ToBytePair(jntImg.Version);
            byte[] pcbid = ToBytePair(jntImg.PcbID);
            byte[] flgs = ToBytePair(jntImg.Flags);

            // At 128 units per 256 bytes, 60000 matches byte 120000 and 60500 matches byte 121000.
            // The metadata page is sent with target 'E' whichever target the pages used.
            ushort addr = (ushort)(target=='E' ? 60000 : 60500);
            if(!SendAddress(com, addr)) return false;
            if(!ProgramPage(com, 'E', new Hex[]{
                new Hex(pages[0]), new Hex(pages[1]),
                new Hex(appid[0]), new Hex(appid[1]),
                new Hex(pcbid[0]), new Hex(pcbid[1]),
                new Hex(vers[0]), new Hex(vers[1]),
                new Hex(flgs[0]), new Hex(flgs[1]),
                new Hex(0x00), new Hex(0x00)
            })) return false;

            // Checksums start 250 units, or 500 bytes, after addr. More than 256 of them need a
            // second page 128 units later, so 300 pages send 256 checksums and then 44.
            if(checksums.Length > 256) {
                if(!SendAddress(com, (ushort)(addr+250))) return false;
                if(!ProgramPage(com, 'E', Helper.Subset<Hex>(checksums, 0, 256))) return false;
                if(!SendAddress(com, (ushort)(addr+378))) return false;
                if(!ProgramPage(com, 'E', Helper.Subset<Hex>(checksums, 256, checksums.Length))) return false;
            } else {
                if(!SendAddress(com, (ushort)(addr+250))) return false;
                if(!ProgramPage(com, 'E', checksums)) return false;
            }
            return true;
        }
    }
}
