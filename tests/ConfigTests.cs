/*
 * Checks Config against temporary "key | value" files. Comment and blank lines are skipped, a ?
 * value or a value that doesn't fit is asked for on the console, and Set with SaveAs round-trips.
 * Each test replaces standard input before the calls that read it.
 */
using System;
using System.IO;
using Xunit;

namespace JallaLin.Tests {
    public class ConfigTests {
        [Fact]
        public void SettingsFileWithCommentsAndAQuestion() {
            // The indented "# baud below" still counts as a comment, and "port | ?" takes its
            // value from the console line set next.
            string path = Files.Temp("# serial settings\n\nport | ?\n  # baud below\nbaud | 9600\nids | 1, 2, 3\n\n");
            Console.SetIn(new StringReader("/dev/ttyUSB0\n"));
            Config cfg = new Config(path);

            Assert.Equal("/dev/ttyUSB0", cfg.GetStr("port"));
            Assert.Equal(9600, cfg.GetInt("baud"));
            // The list is split on commas, and each item parses despite its leading space.
            Assert.Equal(new int[]{1, 2, 3}, cfg.GetIntArray("ids", ','));
            Exception e = Assert.Throws<Exception>(() => cfg.GetStr("mode"));
            Assert.Equal("no config for: mode", e.Message);
        }

        [Fact]
        public void EnsureAsksAgainUntilTheValueFits() {
            Config cfg = new Config(Files.Temp("mode | usb\nbaud | fast\n"));
            // Input lines are used in order: "tcp" is refused and "ser" accepted for mode, then
            // "x" is refused and "9600" accepted for baud.
            Console.SetIn(new StringReader("tcp\nser\nx\n9600\n"));

            Assert.Equal("ser", cfg.EnsureStr("mode", new string[]{"avr", "ser"}));
            Assert.Equal(9600, cfg.EnsureInt("baud"));
            // The accepted answers replace the stored values.
            Assert.Equal("ser", cfg.GetStr("mode"));
            Assert.Equal(9600, cfg.GetInt("baud"));
        }

        [Fact]
        public void SetAndSaveAsReadBack() {
            Config cfg = new Config(Files.Temp("mode | avr\nhex | app.hex\n"));
            cfg.Set("mode", "jnt");
            string copy = Path.GetTempFileName();
            cfg.SaveAs(copy);

            Config back = new Config(copy);
            Assert.Equal("jnt", back.GetStr("mode"));
            Assert.Equal("app.hex", back.GetStr("hex"));
        }
    }
}
