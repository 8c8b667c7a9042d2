/*
 * Extends AvrImage with the values the JNT programmers write next to the image: application id,
 * board id, version, flags and a boot address. The HTTP and ser programmers add the boot address
 * to their write addresses. The values come either from constructor arguments or from a params
 * file read through Config, where app, pcb and ver are required and flg and addr default to 0.
 * Both constructors reject images of more than 467 pages.
 */
using System;


namespace JallaLin {
    public class JntImage: AvrImage, IJntImage {
        private ushort app_id;
        private ushort pcb_id;
        private ushort vernum;

        public UInt16 AppID { get { return app_id; } }
        public UInt16 PcbID { get { return pcb_id; } }
        public UInt16 Version { get { return vernum; } }
        public UInt16 Flags { get { return flags; } }
        public Int32 BootAddr { get { return boot_addr; } }

        private Int32 boot_addr = 0x00000;
        private UInt16 flags = 0x0000;

        public JntImage(string hexPath, UInt16 app_id, UInt16 pcb_id, UInt16 vernum, UInt16 flgs, int addr): base(hexPath) {
            CheckImage();
            this.app_id = app_id;
            this.pcb_id = pcb_id;
            this.vernum = vernum;
            this.flags = flgs;
            this.boot_addr = addr;

            if(PageCount > 468)
                throw new Exception("JntImage exceeds 120,000 bytes");
        }

        public JntImage(string hexPath, string paramPath): base(hexPath) {
            CheckImage();
            if(!Reader.FileExists(paramPath))
                throw new Exception("cannot open: " + paramPath);
            Config cfg = new Config(paramPath);
            // The casts keep only the low 16 bits, so 65536 would become 0.
            this.app_id = (UInt16)int.Parse(cfg.GetStr("app"));
            this.pcb_id = (UInt16)int.Parse(cfg.GetStr("pcb"));
            this.vernum = VersionNum(cfg.GetStr("ver"));
            if(cfg.Has("flg")) this.flags = FlagsNum(cfg.GetStr("flg"));
            if(cfg.Has("addr")) this.boot_addr = cfg.GetInt("addr");
        }

        public override string ToString() {
            return "app:\n" + "  id:  " + app_id + "\n  pcb: " + pcb_id + "\n  ver: " + VersionStr(vernum) + " [" + vernum + "]\n"
                + System.IO.Path.GetFileName(hexPath) + ":\n"
                + "  pages: " + iHex.PageCount + "\n" + "  lines: " + iHex.RecordCount + "\n"
                + "  bytes: " + iHex.ByteCount + "\n" + "  boot:  " + BootAddr;
        }

        /// <summary>
        /// This runs after the base constructor has parsed the hex file, so PageCount is already
        /// known.
        /// </summary>
        private void CheckImage() {
            if(PageCount > 467)
                throw new Exception("image exceeds 119808 bytes!");
        }

        private ushort VersionNum(string ver) {
            //x.x.x
            //PP.m.m => (pp<<8)|(m<<4)|m
            string[] vals = ver.Split('.');
            // A string with fewer than three parts throws at the array index. 2.3.4 packs to
            // (2<<8)|(3<<4)|4 = 0x0234 = 564.
            int maj = int.Parse(vals[0]);
            int min = int.Parse(vals[1]);
            int lvl = int.Parse(vals[2]);
            if(maj > 0xFF || min > 0x09 || lvl > 0x09)
                throw new Exception("incorrect version: " + ver);
            return (ushort)((maj<<8)|(min<<4)|lvl);
        }

        private string VersionStr(ushort ver) {
            //PP.m.m
            int maj = (ver>>8)&0xFF;
            int min = (ver>>4)&0x0F;
            int lvl = (ver>>0)&0x0F;
            if(min > 9 || lvl > 9)
                throw new Exception("incorrect version: "+maj+"."+min+"."+lvl);
            return maj + "." + min + "." + lvl;
        }

        private ushort FlagsNum(string flg) {
            // Only a lowercase 0x prefix selects hex, so 0x1F gives 31; anything else is parsed as
            // decimal.
            if(flg.StartsWith("0x"))
                return Convert.ToUInt16(flg.Substring(2), 16);
            return UInt16.Parse(flg);
        }
    }
}
