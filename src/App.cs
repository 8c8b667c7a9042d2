/*
 * Reads a config file named by the first argument (default jallalin.cfg), loads a hex image and
 * programs it in one of four modes. In avr and jnt mode it talks to a bootloader over a serial
 * port, in ser mode it sends memory writes over the serial port, and in http mode it writes memory
 * through an IP address. Only avr mode uses a plain AvrImage; every other mode builds a JntImage,
 * which carries the metadata those programmers write. The exit code is 0 on success and 1 on
 * failure or on any exception, whose message is printed.
 */
using System;
using System.Threading;

namespace JallaLin {
    public class App {
        private static int DELAY = 500;

        public static int Main(string[] args) {
            try {
                Config cfg = new Config(args.Length > 0 ? args[0] : "jallalin.cfg");
                string mode = cfg.EnsureStr("mode", new string[]{"avr", "jnt", "http", "ser"});
                Console.WriteLine(cfg);
                Console.WriteLine();

                AvrImage image;
                if(mode == "avr") image = new AvrImage(cfg.GetStr("hex"));
                else image = new JntImage(cfg.GetStr("hex"), cfg.GetStr("params"));
                Console.WriteLine(image);

                bool result;
                if(mode == "http") {
                    // The cast holds because only avr mode builds a plain AvrImage.
                    result = new JntProg().Program((JntImage)image, cfg.GetStr("ip"));
                } else {
                    Serial com = new Serial(cfg.GetStr("port"), cfg.EnsureInt("baud"));
                    Thread.Sleep(DELAY);
                    if(mode == "ser") {
                        SerProg prog = new SerProg();
                        // Values are matched case-sensitively: force is on only for exactly yes,
                        // and programming stays on unless program is exactly no.
                        prog.force = cfg.Has("force") && cfg.GetStr("force") == "yes";
                        prog.program = !(cfg.Has("program") && cfg.GetStr("program") == "no");
                        result = prog.Program((JntImage)image, com);
                    } else {
                        // EnsureStr keeps prompting until the value is F or E, and only its first
                        // character is passed on as the target.
                        char target = cfg.EnsureStr("target", new string[]{"F", "E"})[0];
                        JntProg prog = new JntProg();
                        prog.PrepResetButton();
                        if(mode == "avr") result = prog.Program(image, com, target);
                        else result = prog.Program((JntImage)image, com, target);
                    }
                    com.Close();
                }

                Console.WriteLine(result ? "done" : "failed");
                return result ? 0 : 1;
            } catch(Exception e) {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
