/*
 * Parses an Intel HEX file into records, then into 256-byte pages that hold the data bytes in
 * address order. Only data records are kept. Type 01 records are accepted and ignored, type 02
 * moves the base address, and any other type throws. The data must run without gaps or overlaps
 * from address 0, which is what lets page i stand for bytes i*256 to i*256+255. Page sums are
 * plain byte sums that wrap around.
 */
using System;

namespace JallaLin {
    public class IntelHex: IIntelHex {
        private class Page {
            /// <summary>
            /// A page holds at most PAGE_SIZE bytes and AddHex throws past that, so callers check
            /// IsFull first.
            /// </summary>
            private int PAGE_SIZE;
            private ArrayList<Hex> data;

            public Page() {
                PAGE_SIZE = 256;
                data = new ArrayList<Hex>();
            }

            public bool IsFull() {
                return (data.Size() >= PAGE_SIZE);
            }

            public void AddHex(Hex hex) {
                if(IsFull())
                    throw new Exception("Page.blob is full");
                data.Add(hex);
            }

            public Hex[] HexBlob() {
                return data.ToArray();
            }
        }

        private class Record {
            private int addr32;
            private string record;
            private byte count;
            private UInt16 addrs;
            private byte type;
            private Hex[] data;
            private byte checksum;

            public int Count { get { return count; } }
            public int Addrs { get { return addr32; } }

            public bool IsData() {
                return (type == 0x00);
            }

            /// <summary>
            /// Shared by every Record: a type 02 record changes it for all records parsed after it.
            /// Init must reset it before each file, or the base from an earlier file would carry
            /// into the next.
            /// </summary>
            public static int base_addr = 0;
            public static void Init() {
                base_addr = 0;
            }

            public Record(string record) {
                //:04AF001641520152162142216A
                if(record[0] != ':')
                    throw new Exception("no start colon: " + record);
                // Eleven characters is the smallest record: the colon, two hex digits each for
                // count, type and checksum, and four for the address. Text too short for the
                // stated count makes Substring throw.
                if(record.Length<11)
                    throw new Exception("record too short: " + record);

                this.record = record;
                // The parameter is consumed from the front as fields are read, while this.record
                // keeps the full line for messages.
                record = record.Substring(1);

                count = Binary.HexPairToByte(record.Substring(0,2));
                record = record.Substring(2);
                UInt16 msb = Binary.HexPairToByte(record.Substring(0,2));
                record = record.Substring(2);            
                UInt16 lsb = Binary.HexPairToByte(record.Substring(0,2));
                record = record.Substring(2);
                // msb and lsb combine into the 16-bit offset, so AF and 00 give 0xAF00; addr32
                // then adds the current base.
                addrs = (UInt16)((msb<<8)|lsb);
                addr32 = base_addr + addrs;

                type = Binary.HexPairToByte(record.Substring(0,2));
                record = record.Substring(2);

                data = new Hex[count];
                for(int i=0; i<count; i+=1) {
                    Hex value = new Hex(record.Substring(0,2));
                    record = record.Substring(2);
                    data[i] = value;
                }

                checksum = Binary.HexPairToByte(record.Substring(0,2));
                record = record.Substring(2);

                if(type == 0x00) {
                    /* data record */
                    return;
                } else if(type == 0x01) {
                    return;
                } else if(type == 0x02) {
                    // Only the segment value 0x1000 is accepted. Shifted four bits, as Intel HEX
                    // defines for type 02, it gives base 0x10000, so a following record at offset
                    // 0x0010 lands at 0x10010.
                    if(data.Length != 2 || data[0].GetByte()!=0x10 || data[1].GetByte()!=0x00)
                        throw new Exception("expected record 0x1000: " + this.record);
                    base_addr = 0x10000;
                } else
                    throw new Exception("unsupported record type: " + this.record);
            }

            public Hex[] HexData() {
                return data;
            }

            private string RecData() {
                string result = "";
                for(int i=0; i<data.Length; i+=1) {
                    result += data[i] + " ";
                }
                return result;
            }

            private string RecType() {
                string result = "";

                if(type == 0x00) result += "data ";
                if(type == 0x01) result += "end ";
                result += "[" + type + "]";

                return result;
            }

            public override string ToString() {
                return record + "\ncount: " + count + " bytes"
                    + "\naddrs: "+ addr32 + "\ntype:  " + RecType()
                    + "\ndata:  " + RecData() + "\ncsum:  " + checksum;
            }
        }

        private ArrayList<Page> pages = new ArrayList<Page>();
        private ArrayList<Record> records = new ArrayList<Record>();
        private int bytes = 0;

        /* public members */
        public IntelHex(string file) {
            Record.Init();

            string[] lines = Reader.ReadLines(file);
            for(int i=0; i<lines.Length; i+=1) {
                Record rec = new Record(lines[i]);
                // Records that are not data are dropped here, after their constructor has already
                // applied any base change.
                if(rec.IsData())
                    records.Add(rec);
            }

            /* verify file flow, then build the pages */
            int next_addrs = 0;
            for(int i=0; i<records.Size(); i+=1) {
                Record rec = records.Get(i);

                // Each data record must start where the previous one ended, counting from 0; after
                // 16 bytes at 0, the next must be at 0x10. A mismatch prints the record and
                // throws.
                if(rec.Addrs != next_addrs) {
                    Console.WriteLine(rec.ToString());
                    throw new Exception("record address incorrect");
                }
                next_addrs += rec.Count;
                bytes += rec.Count;
            }

            for(int i=0; i<records.Size(); i+=1) {
                Record rec = records.Get(i);
                Hex[] data = rec.HexData();
                // Bytes are appended in record order, so every page is full except possibly the
                // last.
                foreach(Hex hex in data)
                    FillPages(hex);
            }
        }

        /// <summary>
        /// Recurses at most once, because the new page is empty and the second call adds to it.
        /// </summary>
        private void FillPages(Hex hex) {
            if(pages.Size() == 0)
                pages.Add(new Page());

            Page last = pages.Get(pages.Size()-1);
            if(!last.IsFull()) {
                last.AddHex(hex);
            } else {
                pages.Add(new Page());
                FillPages(hex);
            }
        }

        public int PageCount { get { return pages.Size(); } }
        public int RecordCount { get { return records.Size(); } }
        public int ByteCount { get { return bytes; } }

        public Hex[] GetRecord(int index) {
            return records.Get(index).HexData();
        }

        public Hex[] GetPage(int index) {
            return pages.Get(index).HexBlob();
        }

        public byte GetPageCksum(int index) {
            Hex[] page = GetPage(index);
            byte sum = 0;
            foreach(Hex hex in page)
                sum += hex.GetByte();
            return sum;
        }

        public override string ToString() {
            string result = "";
            for(int i=0; i<records.Size(); i+=1) {
                result += records.Get(i).ToString() + "\n";
            }
            return result;
        }
    }
}
