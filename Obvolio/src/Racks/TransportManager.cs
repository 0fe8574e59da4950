/*
 * Keeps a song's transport-owning objects in one shared TransportGroup and chooses which object's
 * transport is the group's master. Registration, revocation, transport replacement and master
 * assignment are all wrapped in StartUpdate/EndUpdate. Nested calls only raise a depth counter,
 * and the outermost EndUpdate falls back to DefaultMasterObject, recomputes MasterTransport and
 * raises the master-change hooks. While Loading is true the master is remembered by id, then
 * resolved against the registered objects when Loading is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
	public class TransportManager
	{
		Song _owner;

		Core.TransportGroup _transportGroup = new Core.TransportGroup();

		/// <summary>
		/// Holds each object's transport as last seen, which may be null, so UpdateObjectTransport
		/// can detach the old transport when it is replaced.
		/// </summary>
		Dictionary<IObjectWithTransport, Core.Transport> _transportsForObjects = new Dictionary<IObjectWithTransport, Core.Transport>();

		public TransportManager(Song owner)
		{
			_owner = owner;
		}

		public event Action MasterObjectChanged;
		IObjectWithTransport _masterObject;
		/// <summary>
		/// The setter is wrapped in an update so EndUpdate applies the fallback and notifications;
		/// assigning null selects DefaultMasterObject.
		/// </summary>
		public IObjectWithTransport MasterObject
		{
			get
			{
				return _masterObject;
			}
			set
			{
				StartUpdate();
				_masterObject = value;
				EndUpdate();
			}
		}

		public IObjectWithTransport DefaultMasterObject { get; set; }

		/// <summary>
		/// Dictionary.Add throws ArgumentException if the object is already registered.
		/// </summary>
		public void Register(IObjectWithTransport o)
		{
			StartUpdate();
			var transport = o.GetTransport();
			_transportsForObjects.Add(o, transport);
			if (transport != null)
				transport.TransportGroup = _transportGroup;
			EndUpdate();
		}

		public void Revoke(IObjectWithTransport o)
		{
			StartUpdate();
			// The indexer throws KeyNotFoundException for an object that was never registered.
			var transport = _transportsForObjects[o];
			if (transport != null)
				transport.TransportGroup = null;
			_transportsForObjects.Remove(o);

			if (_masterObject == o)
				_masterObject = null;
			EndUpdate();
		}

		internal void UpdateObjectTransport(IObjectWithTransport o)
		{
			// The UpdateObjectTransport method is called by a generic object (song or rack) 
			// when it's transport source has changed.  Since this type of change "could" have
			// an affect on the global transport group membership, we need to check here.

			// Find transport
			var newTransport = o.GetTransport();
			Core.Transport oldTransport;
			
			// Check that object was indeed registered with this manager
			if (!_transportsForObjects.TryGetValue(o, out oldTransport))
				return;

			// If there's no change, bail
			if (newTransport == oldTransport)
				return;

			// Update 
			StartUpdate();

			// The new transport joins the group before it can become master, because EndUpdate
			// only accepts a master transport whose TransportGroup is this group.
			if (newTransport != null)
				newTransport.TransportGroup = _transportGroup;

			if (MasterObject == o)
				_transportGroup.MasterTransport = newTransport;

			if (oldTransport != null)
				oldTransport.TransportGroup = null;

			_transportsForObjects[o] = newTransport;

			EndUpdate();
		}

		public Core.TransportGroup TransportGroup
		{
			get
			{
				return _transportGroup;
			}
		}

		int _updateDepth;
		IObjectWithTransport _oldMasterObject;

		/// <summary>
		/// Only the outermost call snapshots the master, so EndUpdate can detect a change made
		/// anywhere across nested updates.
		/// </summary>
		public void StartUpdate()
		{
			if (_updateDepth == 0)
				_oldMasterObject = _masterObject;
			_updateDepth++;
		}

		public void EndUpdate()
		{
			_updateDepth--;
			if (_updateDepth > 0)
				return;

			if (_masterObject == null)
				_masterObject = DefaultMasterObject;

			// A master object whose transport is null or outside this group leaves MasterTransport
			// null.
			bool masterObjectInGroup = _masterObject != null && _masterObject.GetTransport() != null && _masterObject.GetTransport().TransportGroup == _transportGroup;
			_transportGroup.MasterTransport = masterObjectInGroup ? _masterObject.GetTransport() : null;

			if (_masterObject != _oldMasterObject && MasterObjectChanged != null)
			{
				if (_oldMasterObject!=null)
					_oldMasterObject.OnLostMaster();
				MasterObjectChanged();
				if (_masterObject != null)
					_masterObject.OnSetMaster();
			}
		}

		bool _loading;
		public bool Loading
		{
			get { return _loading; }
			set
			{
				// Clearing Loading replays the id stored during loading through the setter, which
				// now resolves it to an object.
				_loading = value;
				if (!_loading)
					MasterObjectId = _masterObjectId;
			}
		}

		string _masterObjectId;
		public string MasterObjectId
		{
			get
			{
				if (_loading)
					return _masterObjectId;

				if (_masterObject != null)
					return _masterObject.GetTransportId();

				return null;
			}
			set
			{
				if (Loading)
				{
					_masterObjectId = value;
					return;
				}

				// Find master object
				MasterObject = _transportsForObjects.Keys.FirstOrDefault(x => x.GetTransportId() == value);
			}
		}


		internal void ConnectEnvironment()
		{
			// Handle group dependencies
			_transportGroup.Group = _owner.Environment.InputExecutionGroup;
			_owner.Environment.MasterTransportGroup = _transportGroup;
		}

		/// <summary>
		/// The environment's master group is cleared only if it still points to this group, so a
		/// group installed by another manager is left alone.
		/// </summary>
		internal void DisconnectEnvironment()
		{
			if (_owner.Environment.MasterTransportGroup == _transportGroup)
				_owner.Environment.MasterTransportGroup = null;
			_transportGroup.Group = null;
		}

		public bool IsSyncedToMidiClock
		{
			get
			{
				return MasterObject is MidiClock;
			}
		}
	}
}
