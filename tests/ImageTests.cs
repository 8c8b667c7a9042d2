/*
 * Checks AvrImage and JntImage against the app.hex and app.params fixtures, hand-built Intel HEX
 * text and small param files. Record builds one valid Intel HEX line, so each bad file is valid
 * except for the flaw under test.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace JallaLin.Tests {
    public class ImageTests {
        private static string Record(int addr, int type, byte[] data) {
            // The checksum adds the length, both address bytes, the type and the data, then
            // negates modulo 256. Record(0, 0, {1, 2}) sums to 5 and so ends in FB, giving
            // :020000000102FB.
            byte sum = (byte)(data.Length + (addr>>8) + addr + type);
            foreach(byte b in data) sum += b;
            return ":" + data.Length.ToString("X2") + addr.ToString("X4") + type.ToString("X2")
                + Convert.ToHexString(data) + ((byte)-sum).ToString("X2") + "\n";
        }

        [Fact]
        public void HexImageAcrossTwoPages() {
            AvrImage image = new AvrImage(Files.Data("app.hex"));
            Assert.Equal(2, image.PageCount);
            Assert.Equal(9, image.RecordCount);
            Assert.EndsWith("2 pages\n 9 records\n 288 bytes", image.ToString());

            // 288 bytes in pages of 256 leave page 0 full and 32 bytes in page 1.
            Assert.Equal(256, image.GetPage(0).Length);
            Assert.Equal(32, image.GetPage(1).Length);
            Hex[] padded = image.GetPaddedPage(1);
            Assert.Equal(256, padded.Length);
            // padded[31] is byte 287: (287*7+3) mod 256 = 220 = 0xDC. The rest of the padded page
            // is zero.
            Assert.Equal(0xDC, padded[31].GetByte());
            Assert.Equal(0, padded[32].GetByte());
            Assert.Equal(0, padded[255].GetByte());

            // Both values equal the page's byte sum modulo 256: page 1 sums to 60912, which leaves
            // 240 = 0xF0.
            Assert.Equal(0x80, image.GetPageCksum(0));
            Assert.Equal(0xF0, image.GetPageCksum(1));
        }

        [Fact]
        public void BadHexFilesAreRefused() {
            Exception e = Assert.Throws<Exception>(() => new AvrImage("missing.hex"));
            Assert.Equal("cannot open: missing.hex", e.Message);

            // This is the Record(0, 0, {1, 2}) line without its leading colon.
            e = Assert.Throws<Exception>(() => new AvrImage(Files.Temp("020000000102FB\n")));
            Assert.StartsWith("no start colon", e.Message);

            // The first record covers addresses 0 and 1, so the next should start at 2, not 4.
            string gap = Record(0, 0, new byte[]{1, 2}) + Record(4, 0, new byte[]{3, 4});
            e = Assert.Throws<Exception>(() => new AvrImage(Files.Temp(gap)));
            Assert.Equal("record address incorrect", e.Message);

            e = Assert.Throws<Exception>(() => new AvrImage(Files.Temp(Record(0, 4, new byte[]{0, 1}))));
            Assert.StartsWith("unsupported record type", e.Message);

            // A type-2 record carrying 0x2000 is refused, and the message names 0x1000.
            e = Assert.Throws<Exception>(() => new AvrImage(Files.Temp(Record(0, 2, new byte[]{0x20, 0}))));
            Assert.StartsWith("expected record 0x1000", e.Message);
        }

        [Fact]
        public void ExtendedAddressRecordContinuesAbove64K() {
            StringBuilder hex = new StringBuilder();
            // 2048 records of 32 zero bytes fill 0x10000 bytes, which is 256 full pages.
            for(int addr=0; addr<0x10000; addr+=32)
                hex.Append(Record(addr, 0, new byte[32]));
            // Segment 0x1000 times 16 is 0x10000, so the next byte, at offset 0, lands at the
            // start of page 256.
            hex.Append(Record(0, 2, new byte[]{0x10, 0x00}));
            hex.Append(Record(0, 0, new byte[]{0xAA}));
            hex.Append(Record(0, 1, new byte[0]));

            AvrImage image = new AvrImage(Files.Temp(hex.ToString()));
            Assert.Equal(257, image.PageCount);
            Assert.Equal(0xAA, image.GetPage(256)[0].GetByte());
        }

        [Fact]
        public void JntImageReadsItsParamFile() {
            JntImage image = new JntImage(Files.Data("app.hex"), Files.Data("app.params"));
            Assert.Equal(7, image.AppID);
            Assert.Equal(3, image.PcbID);
            Assert.Equal(0x123, image.Version);
            Assert.Equal(0x0A, image.Flags);
            Assert.Equal(4096, image.BootAddr);
            // 0x123 is 291, shown as the digits 1.2.3 followed by the decimal value.
            Assert.Contains("ver: 1.2.3 [291]", image.ToString());
            Assert.EndsWith("pages: 2\n  lines: 9\n  bytes: 288\n  boot:  4096", image.ToString());
        }

        [Fact]
        public void ParamFileFlagsAndVersionRules() {
            string plain = Files.Temp("app | 1\npcb | 2\nver | 0.0.1\nflg | 12\n");
            JntImage image = new JntImage(Files.Data("app.hex"), plain);
            Assert.Equal(12, image.Flags);
            // With no boot entry, BootAddr is 0.
            Assert.Equal(0, image.BootAddr);

            string bad = Files.Temp("app | 1\npcb | 2\nver | 1.10.0\n");
            Exception e = Assert.Throws<Exception>(() => new JntImage(Files.Data("app.hex"), bad));
            // A version with the part 10 is refused, while 0.0.1 above is accepted.
            Assert.Equal("incorrect version: 1.10.0", e.Message);

            e = Assert.Throws<Exception>(() => new JntImage(Files.Data("app.hex"), "missing.params"));
            Assert.Equal("cannot open: missing.params", e.Message);
        }
    }
}
