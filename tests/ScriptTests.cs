using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace ri.logboy.tests {
    // Drives the scripts as the engine does; one class, so the tests take turns on the one Manager.
    public class ScriptTests {

        const string END = Manager.MSG_END_TOKEN;

        static readonly ManagerStarter s_starter = new ManagerStarter();

        // Runs before the first test, whichever it is, so the scene's Manager holds the port.
        static ScriptTests() {
            s_starter.SendMessage("Start");
        }

        /// <summary>
        /// Captures what OnGUI draws, since GUILayout writes each element as a console line. The
        /// finally block restores the console and clears the click even if OnGUI throws, so later
        /// output is not swallowed.
        /// </summary>
        static string drawScreen(string clicked) {
            TextWriter console = Console.Out;
            StringWriter screen = new StringWriter();
            Console.SetOut(screen);
            try {
                GUILayout.clicked = clicked;
                new SampleInfo().SendMessage("OnGUI");
            } finally {
                GUILayout.clicked = null;
                Console.SetOut(console);
            }
            return screen.ToString();
        }

        [Fact]
        public void buttonOpensTheAddressItShows() {
            string screen = drawScreen(null);
            Assert.DoesNotContain("OpenURL", screen);
            // Button prints its caption in brackets, so this lazy match takes the first button
            // drawn.
            string caption = Regex.Match(screen, @"\[(.+?)\]").Groups[1].Value;
            Assert.Contains("OpenURL " + caption + "\n", drawScreen(caption));
        }

        // Logs until the Manager has accepted the viewer.
        static TcpClient connect() {
            TcpClient viewer = new TcpClient(Dns.GetHostName(), 7070);
            viewer.ReceiveTimeout = 5000;
            // Each poll waits up to 0.1 s, so this tries for about 5 s. A "ready" logged after the
            // Manager has accepted this viewer reaches it and makes the socket readable, which
            // ends the loop.
            for (int i = 0; i < 50 && !viewer.Client.Poll(100000, SelectMode.SelectRead); i++)
                Debug.Log("ready");
            return viewer;
        }

        static string readUntil(TcpClient viewer, string end) {
            string text = "";
            byte[] buffer = new byte[1024];
            while (!text.EndsWith(end)) {
                // Blocks for up to the 5 s ReceiveTimeout. A read of 0 bytes means the Manager
                // closed the connection.
                int read = viewer.GetStream().Read(buffer, 0, buffer.Length);
                Assert.True(read > 0);
                text += Encoding.UTF8.GetString(buffer, 0, read);
            }
            // Strips the "ready" messages that connect sent, leaving only the test's own.
            return text.Replace("ready" + END, "");
        }

        [Fact]
        public void viewersGetEachLogMessage() {
            using (TcpClient first = connect())
            using (TcpClient second = connect()) {
                Debug.Log("one");
                // The expected text leaves this out: an empty message reaches no viewer.
                Debug.Log("");
                Debug.Log("two");
                Assert.Equal("one" + END + "two" + END, readUntil(first, "two" + END));
                Assert.Equal("one" + END + "two" + END, readUntil(second, "two" + END));

                first.Close();
                // With the first viewer gone, the second still gets every message.
                Debug.Log("three");
                Debug.Log("four");
                Assert.Equal("three" + END + "four" + END, readUntil(second, "four" + END));
            }
        }

        static UdpClient joinGroup() {
            UdpClient group = new UdpClient();
            // Lets this socket share port 6969 with other sockets bound to it.
            group.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            group.Client.Bind(new IPEndPoint(IPAddress.Any, 6969));
            group.JoinMulticastGroup(IPAddress.Parse("225.0.0.69"));
            return group;
        }

        [Fact]
        public void updateAnnouncesTheDeviceOnceASecond() {
            using (UdpClient group = joinGroup()) {
                // Up to 150 updates 20 ms apart, about 3 s, stopping once a datagram arrives.
                for (int i = 0; i < 150 && group.Available == 0; i++) {
                    s_starter.SendMessage("Update");
                    Thread.Sleep(20);
                }
                IPEndPoint sender = null;
                Assert.Equal(Manager.GetUniqueDeviceID() + "::" + SystemInfo.deviceModel, Encoding.ASCII.GetString(group.Receive(ref sender)));

                // About 0.4 s more of updates, under a second, must bring no second announcement.
                for (int i = 0; i < 20; i++) {
                    s_starter.SendMessage("Update");
                    Thread.Sleep(20);
                }
                Assert.Equal(0, group.Available);
            }
        }

        [Fact]
        public void initOnTakenPortFailsAndAnnouncesNothing() {
            List<string> logged = new List<string>();
            Manager second = new Manager(logged.Add);
            using (UdpClient group = joinGroup()) {
                // Fails because the scene's Manager already holds the port.
                Assert.False(second.init());
                // Ten seconds ahead, so an announcement would be due if a failed Manager could
                // still send one.
                second.UpdateMulticast(Time.time + 10);
                Thread.Sleep(100);
                Assert.Equal(0, group.Available);
            }
            // The failure is reported through the log function given to the constructor.
            Assert.Contains(logged, msg => msg.StartsWith("failed to begin accepting a connection"));
        }
    }
}
