/*
 * Wraps an IntelHex parse of a file, after checking that the file exists, and hands its data to
 * the programmers as pages of up to 256 bytes.
 */
using System;

namespace JallaLin {
    public class AvrImage: IAvrImage {
        protected string hexPath;
        protected IntelHex iHex;

        public int PageCount { get { return iHex.PageCount; } }
        public int RecordCount { get { return iHex.RecordCount; } }

        public AvrImage(string hexPath) {
            if(!Reader.FileExists(hexPath))
                throw new Exception("cannot open: " + hexPath);
            this.hexPath = hexPath;
            this.iHex = new IntelHex(this.hexPath);
        }

        public override string ToString() {
            return hexPath + ":\n " + iHex.PageCount + " pages\n " + iHex.RecordCount + " records\n " + iHex.ByteCount + " bytes";
        }

        public Hex[] GetPage(int index) {
            return iHex.GetPage(index);
        }

        /// <summary>
        /// Only the last page can be shorter than 256 bytes, because IntelHex fills pages in order.
        /// A 100-byte last page gets 156 zero bytes appended. The zeros leave GetPageCksum
        /// unchanged, since it sums the unpadded page.
        /// </summary>
        public Hex[] GetPaddedPage(int index) {
            Hex[] page = GetPage(index);
            if(page.Length==256) return page;

            Hex[] pad = new Hex[256];
            int i=0;
            for(; i<page.Length; i+=1) pad[i] = page[i];
            for(; i<pad.Length; i+=1) pad[i] = new Hex(0x00);
            return pad;
        }

        public byte GetPageCksum(int index) {
            return iHex.GetPageCksum(index);
        }
    }
}
