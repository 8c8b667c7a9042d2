/*
 * Page, record and byte counts of a parsed hex file, plus its pages and checksums.
 */
namespace JallaLin {
    public interface IIntelHex {
        int PageCount { get; }
        int RecordCount { get; }
        int ByteCount { get; }
        Hex[] GetPage(int index);
        byte GetPageCksum(int index);
    }
}
