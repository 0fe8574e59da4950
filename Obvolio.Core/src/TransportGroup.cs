/*
 * Keeps a list of Transport objects in step with the native group's item list and tracks one
 * master transport. Adding or removing a transport first stops its playback. Because the managed
 * list index is used as the native item index, both lists must change together. Setting
 * MasterTransport passes its handle to the native side and raises MasterTransportChanged.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    // A base class for transport groups to ensure they're all aware of each
    // other so they can synchronize playback
    public class TransportGroup : ExecutionNode
    {
        public TransportGroup()
            : base(Interop.Construct(ObjectID.TransportGroup, IntPtr.Zero))
        {
        }

        private enum InvokeID
        {
            SetMasterTransport,
        }

        List<Transport> _transports = new List<Transport>();
        internal void AddTransport(Transport transport)
        {
            transport.StopPlay();

            _transports.Add(transport);
            // The transport is appended, so its native index is the new last index, Count - 1.
            InsertItem(_transports.Count - 1, transport.HandleSafe());
        }

        internal void RemoveTransport(Transport transport)
        {
            // The master is cleared first, so the native group drops it before the transport
            // leaves the list.
            if (_masterTransport == transport)
                MasterTransport = null;

            transport.StopPlay();

            // The native item is removed by index while IndexOf can still find the transport, and
            // only then is the managed list changed.
            RemoveItem(_transports.IndexOf(transport));
            _transports.Remove(transport);
        }

        Transport _masterTransport;
        public Transport MasterTransport
        {
            get => _masterTransport;
            set
            {
                // Assigning the same value does nothing: no native call and no event.
                if (_masterTransport == value)
                    return;
                _masterTransport = value;

                Invoke((int)InvokeID.SetMasterTransport, _masterTransport.HandleSafe());

                if (MasterTransportChanged != null)
                    MasterTransportChanged();
            }
        }

        public event Action MasterTransportChanged;
    }
}
