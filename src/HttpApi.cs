/*
 * Posts a byte block to a device's EEPROM over HTTP and retries until a 200 reply or until tries
 * run out. Every instance shares the one static HttpClient.
 */
using System;
using System.Net;
using System.Net.Http;

namespace JallaLin {
    public class HttpApi {
        private static HttpClient client = new HttpClient();
        private string ip;
        private int tries;

        public HttpApi(string ip, int tries) {
            this.ip = ip;
            this.tries = tries;
        }

        /* POST http://<ip>/eeprom?addr=<addr>, body = the bytes; 200 when written */
        public bool WriteEeprom(int addr, byte[] data) {
            // With tries at 0 or below, nothing is sent and the method returns false.
            for(int t=0; t<tries; t+=1) {
                Console.WriteLine("sent: POST " + addr + " " + data.Length);
                try {
                    // Result blocks until the reply, and failures arrive wrapped, so the catch
                    // prints the base exception's message.
                    HttpResponseMessage res = client.PostAsync("http://" + ip + "/eeprom?addr=" + addr, new ByteArrayContent(data)).Result;
                    // Any other status counts as a failed try, and the loop tries again.
                    if(res.StatusCode == HttpStatusCode.OK)
                        return true;
                } catch(Exception e) {
                    Console.WriteLine(e.GetBaseException().Message);
                }
            }
            return false;
        }
    }
}
