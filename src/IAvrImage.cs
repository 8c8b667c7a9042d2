/*
 * Page access to an image: page count, zero-padded pages and page checksums.
 */
namespace JallaLin {
    public interface IAvrImage {
        int PageCount { get; }
        Hex[] GetPaddedPage(int index);
        byte GetPageCksum(int index);
    }
}
