/*
 * Two array helpers: one drops blank and #-comment lines, the other copies a slice of an array.
 */
namespace JallaLin {
    public class Helper {
        /* drops blank lines and lines starting with # */
        public static string[] FilterComments(string[] lines) {
            ArrayList<string> kept = new ArrayList<string>();
            foreach(string line in lines) {
                // The trimmed copy only decides; the kept line is the original, so "  # x" is
                // dropped but "  a" keeps its spaces.
                string trimmed = line.Trim();
                if(trimmed.Length != 0 && !trimmed.StartsWith("#"))
                    kept.Add(line);
            }
            return kept.ToArray();
        }

        /* items start..end-1 */
        public static T[] Subset<T>(T[] arr, int start, int end) {
            // Subset(arr, 2, 5) returns arr[2], arr[3] and arr[4]; an end below start makes the
            // size negative and throws here.
            T[] result = new T[end-start];
            for(int i=start; i<end; i+=1)
                result[i-start] = arr[i];
            return result;
        }
    }
}
