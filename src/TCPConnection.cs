using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Diagnostics;

namespace VRSketchRhino
{
    class TCPConnection : Connection
    {
        public const int PORT = 17352;
        private Socket sock;

        // Try to connect to a VRSketch process already running; or if that
        // isn't there, start a new one and connect to that.
        public TCPConnection()
        {
            try
            {
                OpenLocalSock();
            }
            catch (SocketException)  // if that doesn't work, try starting the process again
            {
                // Only a SocketException from the first attempt leads to a launch; any other error
                // reaches the caller.
                LaunchVRSketchProcessAndOpenLocalSock();
            }
        }

        private TCPConnection(EndPoint endpoint)
        {
            OpenLocalSock(endpoint);
        }

        /// Connects to the VR app on this computer; false when nothing accepts the connection.
        public static bool TryConnectLocalhost(out Connection connection) =>
            TryConnect(new IPEndPoint(IPAddress.Loopback, PORT), out connection);

        public static bool TryConnect(EndPoint endpoint, out Connection connection)
        {
            try
            {
                connection = new TCPConnection(endpoint);
                return true;
            }
            catch (SocketException)
            {
                connection = null;
                return false;
            }
        }

        private void LaunchVRSketchProcessAndOpenLocalSock()
        {
            // The folder containing the VRSketch .exe is the same as the Rhino-plugin .rhp
            // (which is Assembly.GetExecutingAssembly().Location).
            String folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            String processPath = Path.Combine(folder, "VRSketch18.0.5.exe");

            Rhino.RhinoApp.WriteLine("Starting: " + processPath);
            // use 'using' to do a Dispose() on process when finished
            using (Process process = Process.Start(processPath))
            {
                // Each attempt creates a new socket and reader thread; there is no attempt limit,
                // so the loop ends only on a successful connect or when the process exits.
                while (true)  // loop until successful
                {
                    Thread.Sleep(300); // wait a while before retrying
                    // Checked before each connect so a process that died at startup raises an
                    // error instead of retrying forever.
                    if (process.HasExited)  // Unity failed to start. Raise exception
                    {
                        throw new Exception("Failed to start or connect to the Unity subprocess: " + processPath);
                    }
                    try
                    {
                        OpenLocalSock();
                    }
                    catch (SocketException)   // if that doesn't work, try it again
                    {
                        continue;
                    }
                    break; // at last, we've got one to the Unity process
                }
            }
        }

        private void OpenLocalSock(EndPoint endpoint = null)
        {
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Blocking = true;
            // The port must match the one the sketching application listens on.
            try
            {
                if (endpoint == null)
                    sock.Connect("127.0.0.1", PORT);
                else
                    sock.Connect(endpoint);
            }
            catch (SocketException)  // a failed attempt closes its socket before the caller retries
            {
                sock.Close();
                throw;
            }
            Thread thr = new Thread(ReaderThread);
            thr.Start();
        }

        private void ReaderThread()
        {
            byte[] receiveBuffer = new byte[8192];
            // Repeatedly do blocking receives until the other end closes.
            try
            {
                int r;
                while (true)
                {
                    // Blocks this background thread, not the caller; the received bytes are
                    // discarded, so this loop only detects when the link drops.
                    r = sock.Receive(receiveBuffer);
                    if (r == 0) break;  // must mean the sender has closed
                }
                Rhino.RhinoApp.WriteLine("connection to VRSketch cleanly dropped");
            }
            catch (SocketException e)
            {
                // Receive can throw a 10004 "Interrupted function call.\r\n" exception if the
                // other end is restarting, normal enough.
                Rhino.RhinoApp.WriteLine(String.Format("connection to VRSketch dropped because of SocketException {0}", e));
            }

            // Runs after the receive loop ends either way, so the socket is closed once the peer
            // goes away; locking on sock serialises this with Close() on another thread.
            lock (sock)
            {
                sock.Close();
            }
            IsClosed = true;
        }

        protected override void SendAll(byte[] bytes)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                // Send may accept fewer bytes than asked, so the offset advances by the count
                // written until the whole array has gone.
                int written = sock.Send(bytes, offset, bytes.Length - offset, SocketFlags.None);
                if (written == 0) throw new Exception("Connection closed");
                offset += written;
            }
        }

        public override void Flush()
        {
            // There is no flush() in the socket class.
        }

        public override void Close()
        {
            // Close only shuts the link down; the reader thread then sees the end of the stream
            // and closes the socket itself.
            lock (sock)
            {
                if (sock.Connected)
                {
                    sock.Shutdown(SocketShutdown.Both);
                }
            }
        }
    }
}
