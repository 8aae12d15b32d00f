// A stand-in for the IoT node server and the two modules Wolink uses, the PWM output on D0 and the
// Grove OLED 128x64 screen: not the real server. It serves only the calls in src/Program.cs, from its
// own state, and does not check the access_token.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class NodeServer : IDisposable
    {
        const int Rows = 8, Columns = 16;
        readonly HttpListener listener = new HttpListener();
        readonly char[][] screen = new char[Rows][];
        double duty, freq;

        public NodeServer()
        {
            Clear();
        }

        /** Starts serving on a prefix such as http://127.0.0.1:8080/ */
        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /** Sets the PWM output's duty (percent) and frequency (Hz). */
        public void SetPwm(double duty, double freq)
        {
            lock (screen)
            {
                this.duty = duty;
                this.freq = freq;
            }
        }

        /** The screen's rows, each 16 characters. */
        public string[] Screen()
        {
            lock (screen)
                return Array.ConvertAll(screen, row => new string(row));
        }

        void Handle(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod, path = context.Request.Url.AbsolutePath, body = null;
            Match text = Regex.Match(path, "^/v1/node/GroveOLED12864I2C0/string/([0-7])/(1[0-5]|[0-9])/(.*)$");
            lock (screen)
            {
                if (method == "GET" && path == "/v1/node/GenericPWMOutD0/pwm")
                    body = string.Format(CultureInfo.InvariantCulture, "{{\"duty_percent\": {0}, \"freq\": {1}}}", duty, freq);
                else if (method == "POST" && path == "/v1/node/GroveOLED12864I2C0/clear")
                {
                    Clear();
                    body = Printed();
                }
                else if (method == "POST" && text.Success)
                {
                    Write(int.Parse(text.Groups[1].Value), int.Parse(text.Groups[2].Value), WebUtility.UrlDecode(text.Groups[3].Value));
                    body = Printed();
                }
            }
            context.Response.StatusCode = body == null ? 404 : 200;
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        void Clear()
        {
            for (int row = 0; row < Rows; row++)
                screen[row] = new string(' ', Columns).ToCharArray();
        }

        // Text past the row's end is cut.
        void Write(int row, int column, string text)
        {
            for (int i = 0; i < text.Length && column + i < Columns; i++)
                screen[row][column + i] = text[i];
        }

        // Prints the screen after a change and gives the answer to the request.
        string Printed()
        {
            Console.WriteLine("screen:");
            foreach (char[] row in screen)
                Console.WriteLine("|" + new string(row) + "|");
            return "{\"result\": \"ok\"}";
        }

        /** Arguments: the address to serve, then the duty and frequency; a line "D F" on standard input changes them. */
        public static void Main(string[] args)
        {
            var server = new NodeServer();
            server.SetPwm(double.Parse(args[1], CultureInfo.InvariantCulture), double.Parse(args[2], CultureInfo.InvariantCulture));
            server.Start(args[0]);
            Console.WriteLine("node server stand-in on " + args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] values = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                double newDuty, newFreq;
                if (values.Length == 2 && double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out newDuty)
                    && double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out newFreq))
                    server.SetPwm(newDuty, newFreq);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
