using System;

namespace NORRAROClient.VRModeCommunication
{
    /// <summary>
    /// A channel the client hosts and the VR-mode app connects to.
    /// </summary>
    abstract class VRCCommunicationChannel
    {
        public abstract bool HasClient { get; }

        public event EventHandler<VRCMessageEventArgs> MessageReceived;

        public abstract void RunHost();

        public abstract void Send(VRCMessage message);

        public abstract void Stop();

        protected void OnMessageReceived(VRCMessage message)
        {
            MessageReceived?.Invoke(this, new VRCMessageEventArgs(message));
        }
    }
}
