/*
 * Opens a serial port with a one-second read timeout and offers byte and string writes, a polled
 * wait for input, and a check of the next reply byte. Callers wait first, then read and match, and
 * flush unread input after a failed exchange.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace JallaLin {
    public class Serial {
        private const int TIMEOUT = 1000;
        private SerialPort port;

        public Serial(string name, int baud) {
            port = new SerialPort(name, baud);
            port.ReadTimeout = TIMEOUT;
            // The port opens in the constructor, so a missing or busy port throws here.
            port.Open();
        }

        public void SendByte(byte data) {
            port.Write(new byte[]{data}, 0, 1);
        }

        public void SendString(string data) {
            port.Write(data);
        }

        public void WaitForResponse() {
            WaitForResponse(TIMEOUT);
        }

        /* waits until a byte is there, throws when none comes in time */
        public void WaitForResponse(int ms) {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // This polls every millisecond instead of blocking, so its limit is separate from
            // ReadTimeout; even with ms at 0 it returns at once if a byte is already waiting.
            while(port.BytesToRead == 0) {
                if(DateTime.Now > end)
                    throw new Exception("no response");
                Thread.Sleep(1);
            }
        }

        public Hex NextHex() {
            // ReadByte gives an int, and ReadTimeout makes it throw after 1000 ms when nothing
            // arrives.
            return new Hex(port.ReadByte());
        }

        public void ExpectResponse(params Hex[] expected) {
            Hex got = NextHex();
            // The check passes if the byte equals any expected value; the byte is consumed either
            // way.
            foreach(Hex hex in expected)
                if(hex.GetByte() == got.GetByte())
                    return;
            throw new Exception("unexpected response: " + got);
        }

        public void Flush() {
            port.DiscardInBuffer();
        }

        public void Close() {
            port.Close();
        }
    }
}
