using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace VRSketchRhino
{
    /// The link to a standalone headset through the cloud relay, for when the headset is not
    /// found on the local network.  Each message goes out as one binary WebSocket message, one
    /// after the other, in the background.
    class WebSockConnection : Connection
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly Uri uri;
        Task sending = Task.CompletedTask;

        public WebSockConnection(string quest_id)
        {
            uri = new Uri($"ws://{VRSketchStandaloneCommand.QUEST_CLOUD_SERVER}/rhino/{quest_id}");
        }

        /// Opens the link in the background, then runs on_open on the UI thread.
        public void Connect(Action on_open)
        {
            _ = ConnectAndReadUntilClosed(on_open);
        }

        async Task ConnectAndReadUntilClosed(Action on_open)
        {
            try
            {
                await ws.ConnectAsync(uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Cannot reach the VR Sketch relay at {0}: {1}", uri, e.Message);
                IsClosed = true;
                return;
            }
            RhinoApp.InvokeOnUiThread(new Action(() => VRSketchRhinoPlugin.ExecuteCapturingTracebacks(on_open)));
            try
            {
                // Nothing is expected from the relay: this only sees the link close.
                var buffer = new byte[1024];
                while ((await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)).MessageType
                    != WebSocketMessageType.Close)
                {
                }
                RhinoApp.WriteLine("connection to the VR Sketch relay closed");
            }
            catch (WebSocketException e)
            {
                RhinoApp.WriteLine("connection to the VR Sketch relay dropped: {0}", e.Message);
            }
            IsClosed = true;
        }

        protected override void SendAll(byte[] bytes)
        {
            sending = sending.ContinueWith(_ => ws.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Binary, true, CancellationToken.None)).Unwrap();
        }

        public override void WhenSent(Action action) => sending.ContinueWith(_ => action());

        public override void Flush()
        {
            // Sends already go out as soon as the one before has gone.
        }

        public override void Close()
        {
            sending = sending.ContinueWith(_ => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,
                "", CancellationToken.None)).Unwrap();
        }
    }
}
