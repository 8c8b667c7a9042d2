/*
 * Adds Size and Get, which return List's Count and its indexed element.
 */
using System.Collections.Generic;

namespace JallaLin {
    public class ArrayList<T>: List<T> {
        public int Size() {
            return Count;
        }

        public T Get(int index) {
            return this[index];
        }
    }
}
