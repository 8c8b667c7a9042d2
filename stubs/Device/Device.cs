/* stubs/Device: a plain stand-in for the robot's controller board (an AVR). The board is a device and
   is not rebuilt here. This keeps a flash and an EEPROM image in memory and answers, on one serial
   port, the bootloader (75, 55, 64) and the running app's serial API (!wake, !wr), and on host:port
   the HTTP API (POST /eeprom?addr=). It prints one line per write.
   usage: dotnet run --project stubs/Device -- <serial port> [host:port] */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;

namespace Stubs {
    public class Device {
        public byte[] Flash = new byte[0x40000];
        public byte[] Eeprom = new byte[0x40000];
        private SerialPort port;
        private HttpListener http;
        private int address = 0;
        /* a bootloader command (0x55 or 0x64) that the board answers with 15, as on a failed handshake */
        public int Refuse = -1;

        public Device() {
            Array.Fill(Flash, (byte)0xFF);
            Array.Fill(Eeprom, (byte)0xFF);
        }

        public static void Main(string[] args) {
            Device dev = new Device();
            if(args.Length > 1) dev.ServeHttp(args[1]);
            dev.ServeSerial(args[0]).Join();
        }

        public Thread ServeSerial(string name) {
            port = new SerialPort(name, 115200);
            port.Open();
            Thread loop = new Thread(SerialLoop);
            loop.IsBackground = true;
            loop.Start();
            return loop;
        }

        public void ServeHttp(string host) {
            http = new HttpListener();
            http.Prefixes.Add("http://" + host + "/");
            http.Start();
            Thread loop = new Thread(HttpLoop);
            loop.IsBackground = true;
            loop.Start();
        }

        public void Close() {
            if(port != null) port.Close();
            if(http != null) http.Close();
        }

        private void SerialLoop() {
            try {
                while(true) {
                    int cmd = port.ReadByte();
                    if(cmd == 0x75) {
                        /* 75 20: signature */
                        port.ReadByte();
                        Answer(0x14, 0x1E, 0x97, 0x05, 0x10);
                    } else if(cmd == 0x55) {
                        /* 55 lo hi 20: word address */
                        int lo = port.ReadByte();
                        int hi = port.ReadByte();
                        port.ReadByte();
                        if(cmd == Refuse) { Answer(0x15); continue; }
                        address = ((hi<<8)|lo)*2;
                        Answer(0x14, 0x10);
                    } else if(cmd == 0x64) {
                        /* 64 lenhi lenlo F|E <bytes> 20: write at the address */
                        int len = port.ReadByte()<<8;
                        len |= port.ReadByte();
                        bool flash = port.ReadByte() == 'F';
                        byte[] data = ReadBytes(len);
                        port.ReadByte();
                        if(cmd == Refuse) { Answer(0x15); continue; }
                        if(flash) Write(Flash, "flash", address, data);
                        else Write(Eeprom, "eeprom", address, data);
                        Answer(0x14, 0x10);
                    } else if(cmd == '!') {
                        /* !wake\r\n, or !wr <addr> <len>\r\n <bytes> <sum> */
                        string line = "";
                        for(int c = port.ReadByte(); c != '\n'; c = port.ReadByte())
                            line += (char)c;
                        string[] words = line.Trim().Split(' ');
                        if(words[0] != "wr") continue;
                        byte[] data = ReadBytes(int.Parse(words[2]));
                        byte sum = 0;
                        foreach(byte b in data) sum += b;
                        if(port.ReadByte() != sum) {
                            Answer(0x15);
                            continue;
                        }
                        Write(Eeprom, "eeprom", int.Parse(words[1]), data);
                        Answer(0x14, 0x10);
                    }
                }
            } catch(Exception) {
                /* the port was closed */
            }
        }

        private void HttpLoop() {
            try {
                while(true) {
                    HttpListenerContext ctx = http.GetContext();
                    string addr = ctx.Request.QueryString["addr"];
                    if(ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath == "/eeprom" && addr != null) {
                        MemoryStream body = new MemoryStream();
                        ctx.Request.InputStream.CopyTo(body);
                        Write(Eeprom, "eeprom", int.Parse(addr), body.ToArray());
                        ctx.Response.StatusCode = 200;
                    } else {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
            } catch(Exception) {
                /* the listener was closed */
            }
        }

        private byte[] ReadBytes(int len) {
            byte[] data = new byte[len];
            for(int i=0; i<len; i+=1)
                data[i] = (byte)port.ReadByte();
            return data;
        }

        private void Answer(params byte[] data) {
            port.Write(data, 0, data.Length);
        }

        private void Write(byte[] memory, string name, int addr, byte[] data) {
            Array.Copy(data, 0, memory, addr, data.Length);
            Console.WriteLine(name + " " + addr + " " + data.Length + ": " + BitConverter.ToString(data).Replace('-', ' '));
        }
    }
}
