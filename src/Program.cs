/*
 * Polls a PWM output node for its duty cycle and frequency over HTTP and writes each value to its
 * own line of an OLED screen node, every two seconds. Main clears the screen once and then loops:
 * GetDuty and GetFreq each send a GET to the same pwm endpoint and take one field from the JSON
 * reply, and SetScreenLine1 and SetScreenLine2 post the text as part of the URL path. Every call
 * goes through Request, which returns the response body, or null when the request fails, so
 * callers treat null as failure. Program has no instance fields, so the two instances in Main
 * behave alike.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Wolink
{
    class Program
    {
        // The server's scheme, host and port: WOLINK_SERVER, read each time a URL is built.
        private static string Server { get { return Environment.GetEnvironmentVariable("WOLINK_SERVER") ?? "https://cn.iot.seeed.cc"; } }

        /**
        * 证书验证
        */

        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts the server certificate only when no SSL policy error was reported; any error
            // makes the HTTPS request fail, and Request then returns null.
            return errors == SslPolicyErrors.None;
        }


        /**
        * 
        *具体请求方法
        */
        private string Request(string url, string method, string body)
        {
            //声明请求
            HttpWebRequest httpWebRequest = null;
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                //创建证书认证
                ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.ProtocolVersion = HttpVersion.Version11;
            }
            else
            {
                httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            }
            // The body is written only when method is exactly "POST", and the comparison is
            // case-sensitive.
            httpWebRequest.Method = method;

            //注入body
            if (method == "POST" && body != null)
            {
                // Encodes the text with the system default encoding, then converts those bytes to
                // UTF-8.
                byte[] requestBody =  Encoding.Convert( Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(body));
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(requestBody, 0, requestBody.Length);
                }
            }
            HttpWebResponse httpWebResponse = null;
            try
            {
                // HttpWebRequest also throws on error status codes such as 404, so those end here
                // too: the message is written without a newline and null is returned.
                httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                return null;
            }
            using (httpWebResponse)
            using (var streamResponse = httpWebResponse.GetResponseStream())
            {
                Encoding encoding = Encoding.GetEncoding("utf-8");
                using (StreamReader reader = new StreamReader(streamResponse, encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }


        public bool ClearScreen() {
            string url = Server + "/v1/node/GroveOLED12864I2C0/clear?access_token=YOUR_ACCESS_TOKEN";
            // A null body means nothing is written to the request stream; any readable reply, even
            // an empty one, counts as success.
            if (Request(url, "POST", null) != null)
                return true;
            return false;
        }


        public string GetDuty()
        {
            string url = Server + "/v1/node/GenericPWMOutD0/pwm?access_token=YOUR_ACCESS_TOKEN";
            string duty = Request(url,"GET",null);
            if (duty != null)
            {
                try
                {
                    var obj = JObject.Parse(duty);
                    // A missing or non-numeric duty_percent throws and is reported as null.
                    // ToString uses the current culture, so 50.5 may print as "50,5".
                    var duty_percent = (float)obj["duty_percent"];
                    return duty_percent.ToString();
                }
                catch (Exception ex)
                {

                    Console.Write(ex.Message);
                    return null;
                }
                
            }
            return null;
        }

        public string GetFreq() {
            string url = Server + "/v1/node/GenericPWMOutD0/pwm?access_token=YOUR_ACCESS_TOKEN";
            string freq = Request(url, "GET", null);
            if (freq != null)
            {
                try
                {
                    var obj = JObject.Parse(freq);
                    var frequency = (float)obj["freq"];
                    return frequency.ToString();
                }
                catch (Exception ex)
                {

                    Console.Write(ex.Message);
                    return null;
                }

            }
            return null;
        }

        public bool SetScreenLine1(string value) {
            // The value is placed in the URL path unescaped, after the "duty:" prefix.
            string url = Server + string.Format("/v1/node/GroveOLED12864I2C0/string/1/1/duty:{0}?access_token=YOUR_ACCESS_TOKEN",value);
            if (Request(url, "POST", null) != null)
                return true;
            return false;
        }

        public bool SetScreenLine2(string value)
        {
            string url = Server + string.Format("/v1/node/GroveOLED12864I2C0/string/2/1/freq:{0}?access_token=YOUR_ACCESS_TOKEN", value);
            if (Request(url, "POST", null) != null)
                return true;
            return false;
        }

        static void Main(string[] args)
        {
            Program p1 = new Program();
            Program p2 = new Program();
            p1.ClearScreen();
            // The loop never ends. A failed read skips only that line's update for this cycle, and
            // the sleep sets a polling period of 2000 ms.
            while (true)
            {
                var duty = p1.GetDuty();
                var freq = p2.GetFreq();
                if (duty != null) {
                    // Prints True or False, depending on whether the post got a response.
                    Console.WriteLine(p1.SetScreenLine1(duty));
                }
                if(freq != null)
                {
                    Console.WriteLine(p2.SetScreenLine2(freq));
                }
                Thread.Sleep(2000);
            }

        }
    }
}
