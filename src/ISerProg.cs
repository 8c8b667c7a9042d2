/*
 * Writes a JntImage over a Serial port and returns whether that worked.
 */
namespace JallaLin {
    public interface ISerProg {
        bool Program(JntImage jntImg, Serial com);
    }
}
