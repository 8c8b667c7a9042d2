/*
 * Writes a JntImage either to an IP address or over Serial to a target.
 */
namespace JallaLin {
    public interface IJntProg {
        bool Program(JntImage jntImg, string ip);
        bool Program(JntImage jntImg, Serial com, char target);
    }
}
