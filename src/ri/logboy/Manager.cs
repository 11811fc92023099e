/*
 * Runs a TCP log server on this host's address, plus a UDP multicast announcer that sends the
 * device ID and model to a group. init binds and listens, starts asynchronous accepting, then
 * joins the group. Each accepted socket is wrapped, starts reading, and is added under a lock to a
 * connection list. BroadcastMessage sends each non-empty message, ending in MSG_END_TOKEN, to
 * every stored connection. UpdateMulticast, called with the current time, announces about once per
 * BROADCAST_FREQ seconds, but only after init has succeeded.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ri.logboy {
    public class Manager {

        public delegate void LogCallback(String msg);

        /// <summary>
        /// Marks where each message ends, since a TCP stream keeps no message boundaries of its
        /// own.
        /// </summary>
        public const string MSG_END_TOKEN = "<@!>";

        const int GROUP_PORT = 6969;
        const int SERVER_PORT = 7070;
        const string GROUP = "225.0.0.69";
        const float BROADCAST_FREQ = 1f; //In seconds.

        UdpClient m_client;
        IPEndPoint m_endPoint;

        /// <summary>
        /// Starts at 0, so the first announcement goes out once the passed time reaches
        /// BROADCAST_FREQ.
        /// </summary>
        float m_lastBroadcast;
        /// <summary>
        /// Set only at the end of a successful init, so UpdateMulticast never touches m_client
        /// before it exists.
        /// </summary>
        bool m_inited;

        Socket m_listener;
        /// <summary>
        /// Shared by the thread-pool accept callback and BroadcastMessage callers, and locked on
        /// the list itself in both.
        /// </summary>
        List<ConnectionObject> m_connections;
        LogCallback m_logger;

        public Manager(LogCallback logCallback) {
            m_connections = new List<ConnectionObject>();
            m_logger = logCallback;
        }

        /// <summary>
        /// Returns false and closes the socket if bind, listen or BeginAccept throws; errors from
        /// endpoint lookup or the multicast join are not caught here.
        /// </summary>
        public bool init() {
            IPEndPoint endpoint = getEndPoint();

            //Listening to incoming TCP connections.
            m_listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                // Carries the socket and this manager, so the static accept callback can register
                // connections and re-arm accepting.
                ListenerObject listener = new ListenerObject();
                listener.listener = m_listener;
                listener.manager = this;
                if (m_logger != null)
                    m_logger(String.Format("trying to bind multicast to {0}", endpoint.Address.ToString()));
                m_listener.Bind(endpoint);
                // Up to 10 pending connections wait in the queue before being accepted.
                m_listener.Listen(10);
                m_listener.BeginAccept(new AsyncCallback(NetworkCallbacks.acceptCallback), listener);
            } catch (Exception fail) {
                if (m_logger != null)
                    m_logger(String.Format("failed to begin accepting a connection. {0}", fail.ToString()));
                m_listener.Close();
                return false;
            }

            if (m_logger != null)
                m_logger(String.Format("Multicast bound to {0}", endpoint.Address.ToString()));

            //Creating multicast.
            IPAddress mcastAddress = IPAddress.Parse(GROUP);
            m_client = new UdpClient();
            m_client.JoinMulticastGroup(mcastAddress);

            m_endPoint = new IPEndPoint(mcastAddress, GROUP_PORT);
            m_inited = true;

            return true;
        }

        public void addConnection(ConnectionObject conn) {
            lock (m_connections) {
                m_connections.Add(conn);
            }
        }

        /// <summary>
        /// Reads the Android secure setting android_id through the Java bridge, using the current
        /// Unity activity's content resolver.
        /// </summary>
        public static string GetUniqueDeviceID() {
            AndroidJavaClass up = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject currentActivity = up.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject contentResolver = currentActivity.Call<AndroidJavaObject>("getContentResolver");
            AndroidJavaClass secure = new AndroidJavaClass("android.provider.Settings$Secure");
            string deviceId = secure.CallStatic<string>("getString", contentResolver, "android_id");
            return deviceId;
        }

        public void BroadcastMessage(string msg) {
            // Null or empty messages return before the lock is taken.
            if (string.IsNullOrEmpty(msg))
                return;
            lock (m_connections) {
                for (int i = 0; i < m_connections.Count; i++) {
                    m_connections[i].send(msg + MSG_END_TOKEN);
                }
            }
        }

        public void UpdateMulticast(float timeInSecs) {
            if (!m_inited)
                return;

            //Broadcasting multicast message.
            if ((timeInSecs - m_lastBroadcast) >= BROADCAST_FREQ) {
                m_lastBroadcast = Time.time;
                // The payload is the device ID and the model, joined by "::" and ASCII-encoded.
                byte[] data = Encoding.ASCII.GetBytes(GetUniqueDeviceID() + "::" + SystemInfo.deviceModel);
                m_client.Send(data, data.Length, m_endPoint);
            }
        }

        /// <summary>
        /// Keeps the last host address that is not IPv6 link-local, multicast or site-local and
        /// does not start with "::". The result is paired with SERVER_PORT.
        /// </summary>
        IPEndPoint getEndPoint() {
            // Getting HOST IP.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress ipAddress = null;

            for (int i = 0; i < host.AddressList.Length; i++) {
                IPAddress curIP = host.AddressList[i];

                if (curIP.IsIPv6LinkLocal ||
                    curIP.IsIPv6Multicast ||
                    curIP.IsIPv6SiteLocal ||
                    curIP.ToString().StartsWith("::"))
                    continue;
                ipAddress = curIP;
            }

            // This fallback applies when every address was filtered out; it throws if the host has
            // no addresses at all.
            if (ipAddress == null)
                ipAddress = host.AddressList[0];

            return new IPEndPoint(ipAddress, SERVER_PORT);
        }
    }

    public static class NetworkCallbacks {

        public static void acceptCallback(IAsyncResult ar) {
            //Getting back state object.
            ListenerObject state = (ListenerObject)ar.AsyncState;
            Socket listener = state.listener;

            // Runs on a thread-pool thread; addConnection locks the list that BroadcastMessage
            // iterates.
            Socket client = listener.EndAccept(ar);
            // The new connection starts its own asynchronous read before it joins the shared list.
            ConnectionObject conn = new ConnectionObject(client);
            conn.beginRead();

            state.manager.addConnection(conn);

            //Now start listening for another incomming connection.
            listener.BeginAccept(new AsyncCallback(acceptCallback), state);
        }

        /// <summary>
        /// Hands the completed read back to the ConnectionObject passed as the async state when the
        /// read began.
        /// </summary>
        public static void readCallback(IAsyncResult ar) {
            ConnectionObject conn = (ConnectionObject)ar.AsyncState;
            conn.read(ar);
        }
    }
}
