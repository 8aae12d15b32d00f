/*
 * Tests Program's PWM readings and OLED screen writes against an in-process NodeServer on a free
 * loopback port, reached through the WOLINK_SERVER environment variable. Each test checks results
 * while the server answers, then disposes it and points WOLINK_SERVER at a port where nothing
 * listens, expecting null or false. The monitor test runs the built Wolink.dll as a child process
 * and polls the server's screen rows.
 */
using Stubs;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Wolink.Tests
{
    // One class, so the tests that set WOLINK_SERVER, one per process, never run in parallel.
    public class ProgramTests
    {
        [Fact]
        public void MonitorKeepsBothScreenLinesCurrent()
        {
            // The child process inherits WOLINK_SERVER, which StartNode sets before the child is
            // started.
            using (NodeServer node = StartNode(50, 1000))
            using (Process monitor = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Wolink.dll")))
            {
                try
                {
                    Assert.True(Shows(node, "duty:50", "freq:1000"));
                    // Changing the PWM state afterwards shows that the monitor keeps reading and
                    // rewriting, not just once.
                    node.SetPwm(75, 2000);
                    Assert.True(Shows(node, "duty:75", "freq:2000"));
                }
                finally
                {
                    // Kill is in finally, so a failed assertion still ends the child process.
                    monitor.Kill();
                }
            }
        }

        [Fact]
        public void ReadingsGiveThePwmStateOrNullWhenNoServerAnswers()
        {
            using (StartNode(50, 1000))
            {
                Assert.Equal("50", new Program().GetDuty());
                Assert.Equal("1000", new Program().GetFreq());
            }
            // The server was disposed when the using block ended, so this port has no listener.
            PointAtNothing();
            Assert.Null(new Program().GetDuty());
            Assert.Null(new Program().GetFreq());
        }

        [Fact]
        public void ScreenWritesAndClearsOrGivesFalseWhenNoServerAnswers()
        {
            var program = new Program();
            using (NodeServer node = StartNode(50, 1000))
            {
                Assert.True(program.SetScreenLine1("50"));
                Assert.True(program.SetScreenLine2("1000"));
                // TrimEnd keeps the leading space, so the text's starting column is checked too.
                Assert.Equal(" duty:50", node.Screen()[1].TrimEnd());
                Assert.Equal(" freq:1000", node.Screen()[2].TrimEnd());
                Assert.True(program.ClearScreen());
                Assert.All(node.Screen(), row => Assert.Equal("", row.Trim()));
            }
            PointAtNothing();
            Assert.False(program.ClearScreen());
            Assert.False(program.SetScreenLine1("50"));
            Assert.False(program.SetScreenLine2("1000"));
        }

        // A stand-in on a free loopback port, with WOLINK_SERVER pointed at it.
        static NodeServer StartNode(double duty, double freq)
        {
            var node = new NodeServer();
            node.SetPwm(duty, freq);
            string server = "http://127.0.0.1:" + FreePort();
            // HttpListener needs the trailing slash on its prefix; WOLINK_SERVER gets the address
            // without it.
            node.Start(server + "/");
            Environment.SetEnvironmentVariable("WOLINK_SERVER", server);
            return node;
        }

        static void PointAtNothing()
        {
            Environment.SetEnvironmentVariable("WOLINK_SERVER", "http://127.0.0.1:" + FreePort());
        }

        static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Waits up to 20 s for screen rows 1 and 2 to show the two texts.
        static bool Shows(NodeServer node, string line1, string line2)
        {
            // 200 tries with a 100 ms sleep after each failed check gives the 20 s limit.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
            {
                string[] rows = node.Screen();
                if (rows[1].Trim() == line1 && rows[2].Trim() == line2)
                    return true;
            }
            return false;
        }
    }
}
