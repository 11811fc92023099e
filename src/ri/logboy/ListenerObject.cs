using System.Net.Sockets;

namespace ri.logboy {
    /// <summary>
    /// State handed to NetworkCallbacks.acceptCallback: the listening socket and its Manager.
    /// </summary>
    public class ListenerObject {
        public Socket listener;
        public Manager manager;
    }
}
