using System;
using System.Text;
using Newtonsoft.Json;

namespace VRSketchRhino
{
    /// A link to the VR app.  Each message is one line of JSON in UTF-8, ended by '\n'.
    public abstract class Connection
    {
        volatile bool is_closed;

        /// True once the link has dropped: the VR app quit or closed it.
        public bool IsClosed { get => is_closed; protected set => is_closed = value; }

        protected abstract void SendAll(byte[] bytes);
        public abstract void Flush();
        public abstract void Close();

        /// Runs the action once all that was given to SendAll so far has gone out.
        public virtual void WhenSent(Action action) => action();

        public void SendMessage(object message)
        {
            var json = JsonConvert.SerializeObject(message,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            SendAll(Encoding.UTF8.GetBytes(json + "\n"));
            Flush();
        }
    }
}
