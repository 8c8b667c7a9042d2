/*
 * Runs the programmers against an in-memory Device and checks the bytes it stored. Serial cases
 * join two pseudo-terminals with socat, with the Device on one end and a Serial on the other. HTTP
 * cases give the Device a listener on a free loopback port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using Xunit;

namespace JallaLin.Tests {
    public class ProgTests {
        /* a socat pty pair, the board's stand-in on one end and a Serial on the other */
        private class Board: IDisposable {
            public Device Device = new Device();
            public Serial Com;
            private Process socat;

            public Board() {
                // A fresh id gives each Board its own link paths, so tests running at the same
                // time don't share terminals.
                string id = Guid.NewGuid().ToString("N");
                string host = "/tmp/jl-host-" + id;
                string dev = "/tmp/jl-dev-" + id;
                socat = Process.Start("socat", "pty,raw,echo=0,link=" + host + " pty,raw,echo=0,link=" + dev);
                // socat creates the links in the background, so this waits up to 200 × 50 ms = 10
                // s for both before opening them.
                for(int i=0; i<200 && !(File.Exists(host) && File.Exists(dev)); i+=1)
                    Thread.Sleep(50);
                Device.ServeSerial(dev);
                Com = new Serial(host, 115200);
            }

            public void Dispose() {
                // Closing both ports ends the Device's read loop; socat is then killed.
                Com.Close();
                Device.Close();
                socat.Kill();
            }
        }

        private static byte[] Pages() {
            // These are the expected contents of two padded pages: 288 bytes of i*7+3, then zeros
            // up to 512.
            byte[] pages = new byte[512];
            for(int i=0; i<288; i+=1)
                pages[i] = (byte)(i*7+3);
            return pages;
        }

        private static byte[] Read(byte[] memory, int addr, int length) {
            byte[] data = new byte[length];
            Array.Copy(memory, addr, data, 0, length);
            return data;
        }

        /* pages from addr, metadata at addr+120000, page checksums at addr+120500 */
        private static void AssertJntLayout(byte[] memory, int addr) {
            Assert.Equal(Pages(), Read(memory, addr, 512));
            // Read as big-endian pairs, the twelve bytes are 2, 7, 3, 0x123, 0x0A and 0, which
            // match the page count, AppID, PcbID, Version and Flags.
            Assert.Equal(new byte[]{0, 2, 0, 7, 0, 3, 0x01, 0x23, 0, 0x0A, 0, 0}, Read(memory, addr + 120000, 12));
            // These are the two page checksums asserted in ImageTests.
            Assert.Equal(new byte[]{0x80, 0xF0}, Read(memory, addr + 120500, 2));
        }

        private static int FreePort() {
            // Port 0 lets the system pick a free port; the listener is stopped so that the Device
            // can bind to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static JntImage Jnt() {
            return new JntImage(Files.Data("app.hex"), Files.Data("app.params"));
        }

        [Fact]
        public void AvrImageIntoFlashThroughTheBootloader() {
            using(Board board = new Board()) {
                Assert.True(new AvrProg().Program(new AvrImage(Files.Data("app.hex")), board.Com, 'F'));
                // Zeros after byte 288 show that the padded pages overwrote the 0xFF fill, and
                // target F leaves EEPROM untouched.
                Assert.Equal(Pages(), Read(board.Device.Flash, 0, 512));
                Assert.Equal(0xFF, board.Device.Eeprom[0]);
            }
        }

        [Fact]
        public void JntImageIntoEepromThroughTheBootloader() {
            using(Board board = new Board()) {
                Assert.True(new JntProg().Program(Jnt(), board.Com, 'E'));
                AssertJntLayout(board.Device.Eeprom, 0);
            }
        }

        [Fact]
        public void BootloaderRefusingAnAddressOrAPageFails() {
            using(Board board = new Board()) {
                // Refusing 0x55 makes the address step fail for both programmers; refusing 0x64
                // lets addresses through but fails the page writes.
                board.Device.Refuse = 0x55;
                Assert.False(new AvrProg().Program(new AvrImage(Files.Data("app.hex")), board.Com, 'F'));
                Assert.False(new JntProg().Program(Jnt(), board.Com, 'E'));
                board.Device.Refuse = 0x64;
                Assert.False(new JntProg().Program(Jnt(), board.Com, 'E'));
            }
        }

        [Fact]
        public void JntImageThroughTheHttpApiFromTheStart() {
            Device device = new Device();
            string ip = "127.0.0.1:" + FreePort();
            device.ServeHttp(ip);
            string cfg = Files.Temp("mode | http\nhex | " + Files.Data("app.hex") + "\nparams | " + Files.Data("app.params") + "\nip | " + ip + "\n");
            try {
                Assert.Equal(0, App.Main(new string[]{cfg}));
                // Here the layout starts at 4096, the BootAddr given in app.params.
                AssertJntLayout(device.Eeprom, 4096);
            } finally {
                device.Close();
            }
        }

        [Fact]
        public void JntImageThroughTheAppSerialApiWithForce() {
            using(Board board = new Board()) {
                SerProg prog = new SerProg();
                prog.force = true;
                Assert.True(prog.Program(Jnt(), board.Com));
                AssertJntLayout(board.Device.Eeprom, 4096);
                // The Device starts filled with 0xFF, so ten zero bytes at this offset show that
                // they were written.
                Assert.Equal(new byte[10], Read(board.Device.Eeprom, 4096 + 121000, 10));
            }
        }

        [Fact]
        public void HttpApiWithNothingListeningFails() {
            // Nothing listens on the chosen port, so the request fails and Program must return
            // false rather than throw.
            Assert.False(new JntProg().Program(Jnt(), "127.0.0.1:" + FreePort()));
        }

        [Fact]
        public void StartFailsOnAMissingHexFile() {
            string cfg = Files.Temp("mode | avr\nhex | missing.hex\n");
            // Main reports the failure as exit code 1 rather than throwing.
            Assert.Equal(1, App.Main(new string[]{cfg}));
        }
    }
}
