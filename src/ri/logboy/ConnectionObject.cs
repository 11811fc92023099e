using System;
using System.Text;
using System.Net.Sockets;

namespace ri.logboy {
    /// <summary>
    /// One viewer's TCP connection: log text is sent to it, and it is closed when the viewer
    /// closes its end.
    /// </summary>
    public class ConnectionObject {

        const int BUFFER_SIZE = 1024;

        Socket m_socket;
        byte[] m_buffer = new byte[BUFFER_SIZE];

        public ConnectionObject(Socket socket) {
            m_socket = socket;
        }

        public void beginRead() {
            try {
                m_socket.BeginReceive(m_buffer, 0, BUFFER_SIZE, SocketFlags.None, new AsyncCallback(NetworkCallbacks.readCallback), this);
            } catch (Exception) {
                m_socket.Close();
            }
        }

        public void read(IAsyncResult ar) {
            int bytesRead = 0;
            try {
                bytesRead = m_socket.EndReceive(ar);
            } catch (Exception) {
            }
            // Zero bytes or an error: the viewer has closed or reset its end.
            if (bytesRead > 0)
                beginRead();
            else
                m_socket.Close();
        }

        public void send(string msg) {
            try {
                m_socket.Send(Encoding.UTF8.GetBytes(msg));
            } catch (Exception) {
                // The viewer has gone; the other viewers still get the message.
            }
        }
    }
}
