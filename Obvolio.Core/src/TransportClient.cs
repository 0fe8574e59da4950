using System;
using System.Linq;

namespace Obvolio.Core
{
    // An execution node that holds a reference to a transport 
    // Typically used for scripting modules, so they can easily hold,
    // save/restore and reconnect a transport.
    public class TransportClient : ExecutionNode
    {
        public TransportClient(IntPtr handle)
            : base(handle)
        {
            // Create the transport instance
            Transport = new Transport();
        }

        // Holds the transport object
        Transport _transport;
        public Transport Transport
        {
            get => _transport;
            set
            {
                // Ignore if already set
                if (value != null && value.Client == this)
                    return;

                // Remove from old transport client
                if (value != null && value.Client != null)
                    value.Client.Transport = null;

                // Remove transport from old client
                if (_transport != null)
                    _transport.Client = null;

                // Update stored transport
                _transport = value;

                // Set transport's client
                if (_transport != null)
                    _transport.Client = this;
            }
        }
    }
}
