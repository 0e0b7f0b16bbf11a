/*
 * A Rhino command that asks for a six-digit headset ID, remembers it in the plugin settings, and
 * sends the current document to that headset. It first broadcasts a UDP discovery packet on the
 * local network and waits for a reply that carries the same ID. If a reply comes and a TCP
 * connection succeeds, the model goes over that link. Otherwise it falls back to a WebSocket relay
 * connection and sends the model from that connection's callback. A minimal Opcode enum is
 * declared so the code compiles.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime.InProcess;


namespace VRSketchRhino
{
    public class VRSketchStandaloneCommand : Rhino.Commands.Command
    {
        public const string QUEST_CLOUD_SERVER = "quest-relay.example";
        public VRSketchStandaloneCommand()
        {
            // Instance points to the most recently constructed command object.
            Instance = this;
        }

        public static VRSketchStandaloneCommand Instance { get; private set; }

        public override string EnglishName => "VRSketchStandalone";

        protected override Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // If the prompt is cancelled or the ID is invalid, the command fails before any
            // connection is closed or opened.
            if (!TryGetQuestId(out string quest_id))
            {
                return Rhino.Commands.Result.Failure;
            }

            // The connection work runs inside ExecuteCapturingTracebacks, and its return value
            // becomes the command result.
            return VRSketchRhinoPlugin.ExecuteCapturingTracebacks(() =>
            {
                ConnectAndSendModel(quest_id, doc);
            });
        }

        private bool TryGetQuestId(out string quest_id)
        {
            quest_id = null;

            // The stored ID is offered as the default, so pressing Enter reuses it.
            var previous_quest_id = VRSketchRhinoPlugin.GetSetting("quest_id", "(no previous Quest ID)");
            var gs = new GetString();
            Rhino.RhinoApp.WriteLine("Start VRSketch on your standalone headset, and copy the 6-digit number you see at the top of the dialog box.");
            gs.SetCommandPrompt("Quest ID");
            if (!String.IsNullOrWhiteSpace(previous_quest_id))
            {
                gs.SetDefaultString(previous_quest_id);
            }
            if (gs.Get() != Rhino.Input.GetResult.String)
            {
                return false;
            }

            quest_id = gs.StringResult();
            // The ID must be exactly six ASCII digits: "012345" passes, while "12a456" and "12345"
            // are rejected.
            if (quest_id.Length != 6 || !quest_id.All(c => '0' <= c && c <= '9'))
            {
                Rhino.RhinoApp.WriteLine("Expected a 6-digit number");
                return false;
            }

            // The setting is written only when the ID differs from the stored one.
            if (quest_id != previous_quest_id)
                VRSketchRhinoPlugin.SetSetting("quest_id", quest_id);

            return true;
        }

        EndPoint LookForQuestOnLocalNetwork(string quest_id)
        {
            using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            listener.EnableBroadcast = true;
            // Binding to port 0 lets the system pick a free local port, and replies arrive there.
            listener.Bind(new IPEndPoint(IPAddress.Any, 0));

            var broadcast_endpoint = new IPEndPoint(IPAddress.Broadcast, TCPConnection.PORT);
            var discovery_sig = new byte[]{ 0x7b, 0xfc, 0xb2, 0xeb, 0x1e, 0x6e, 0xbb, 0x53 };
            var response_sig = new byte[]{ 0x6a, 0x68, 0x6c, 0xcc, 0x5e, 0xbd, 0xaa, 0xd6 };

            var incoming_buf = new byte[512];
            var sockets = new List<Socket>();
            // The loop runs nine rounds and broadcasts at i = 0, 3 and 6. The sleeps grow from 100
            // to 180 ms, about 1.26 s in total.
            for (int i = 0; i < 9; i++)
            {
                if (i % 3 == 0)
                {
                    listener.SendTo(discovery_sig, SocketFlags.None, broadcast_endpoint);
                }
                System.Threading.Thread.Sleep(100 + i * 10);
                while (true)
                {
                    sockets.Clear();
                    sockets.Add(listener);
                    // A zero timeout makes Select a poll: it empties the list when nothing is
                    // readable, which ends this round.
                    Socket.Select(sockets, null, null, 0);
                    if (sockets.Count == 0)
                        break;
                    // sender needs an initial value for ref; ReceiveFrom replaces it with the
                    // reply's source address.
                    EndPoint sender = broadcast_endpoint;
                    var recv_len = listener.ReceiveFrom(incoming_buf, 0, incoming_buf.Length, SocketFlags.None, ref sender);
                    if (recv_len == 0)
                        break;
                    // A usable reply holds the 8-byte signature followed by 6 ID bytes, so it is
                    // at least 14 bytes long.
                    if (recv_len < 14)
                        continue;
                    if (!response_sig.SequenceEqual(incoming_buf.Take(8)))
                        continue;
                    var incoming_quest_id = new string(incoming_buf.Skip(8).Take(6).Select(n => (char)n).ToArray());
                    if (incoming_quest_id == quest_id)
                        return sender;
                }
            }

            // Null tells the caller to use the relay.
            return null;
        }

        private void ConnectAndSendModel(string quest_id, Rhino.RhinoDoc doc)
        {
            // Any existing connection is closed before a new one is made.
            VRSketchRhinoPlugin.CloseConnection();
            Rhino.RhinoApp.WriteLine("Looking for #{0}...", quest_id);

            var quest_dest = LookForQuestOnLocalNetwork(quest_id);
            Connection conn = null;
            if (quest_dest != null && TCPConnection.TryConnect(quest_dest, out conn))
            {
                Rhino.RhinoApp.WriteLine("Connected to #{0} on local network", quest_id);
                DoTheActualInitialConnection();
                return;
            }
            
            var relay_conn = new WebSockConnection(quest_id);
            conn = relay_conn;

            // This local function reads conn when it runs, so it sends over whichever connection
            // was assigned last.
            void DoTheActualInitialConnection()
            {
                VRSketchRhinoPlugin.OpenConnectionAndSendModel(doc, conn);
                Rhino.RhinoApp.WriteLine("Sending/sent data to standalone VR headset");
            }

            // The relay's Connect decides when the callback runs.
            relay_conn.Connect(DoTheActualInitialConnection);

        }
    }
}

namespace WebSocketSharp
{
    // do the barest of definitions just so we can compile.
    public enum Opcode
    {
        Text = 0,
        Binary = 1,
    }
}
