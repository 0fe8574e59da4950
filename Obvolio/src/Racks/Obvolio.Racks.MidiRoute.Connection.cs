using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
	public partial class MidiRoute : Route, IObjectWithMidiFilter, IObjectWithDescription, IObjectWithMidiMonitor, 
		IObjectWithState, IObjectWithBasicColor, IStateManagerSite<MidiRoute.SavedState>, Topten.JsonKit.IJsonLoaded
	{ 
		/// <summary>
		/// One physical link from a source port to a target port. It owns its entry in the source
		/// router and its filter in the target muxer.
		/// </summary>
		class Connection
		{
			public MidiRoute owner;
			public string sourcePort;
			public RoutableObject targetObject;
			public string targetPort;
			public Obvolio.Core.MidiRouterEntry midiRoute;
			public Obvolio.Core.MidiFilter midiFilter;
			public Obvolio.Core.MidiMonitor outputMidiMonitor;
			public Obvolio.Core.MidiRouter sourceRouter;
			public Obvolio.Core.MidiMuxer targetMuxer;
			public bool isActive;

			public void Activate()
			{
				isActive = true;

				// Connect the filter
				sourceRouter.Entries.Add(midiRoute);
				midiFilter.MidiSource = midiRoute;

				// Connect the target
				if (targetMuxer != null)
					targetMuxer.Inputs.Add(midiFilter);

				if (targetObject != null)
				{
					// The handlers let the connection stop MIDI cleanly and remove itself when the
					// target stops processing.
					targetObject.ProcessingWillStop += OnTargetWillStop;
					targetObject.ProcessingDidStop += OnTargetDidStop;
				}
			}

			public void Deactivate()
			{
				// Runs at most once per activation.
				if (!isActive)
					return;

				isActive = false;

				// Clone the current filter
				var oldFilter = this.midiFilter;
				// The target gets a cloned filter so the original can stay with the route for the
				// next connection.
				this.midiFilter = Topten.JsonKit.Json.Clone(oldFilter);
				this.midiFilter.DebugName = "MIDI Route";
				midiFilter.Group = oldFilter.Group;
				this.midiFilter.MidiSource = midiRoute;

				if (outputMidiMonitor != null)
				{
					outputMidiMonitor.MidiSource = null;
					outputMidiMonitor.MidiSource = this.midiFilter.PostMonitorSource;
				}

				// Add the cloned processor to the target
				if (targetMuxer != null)
					targetMuxer.Inputs.Add(this.midiFilter);

				// Copy and learn over the key learn state of the old filter
				oldFilter.MoveStateTo(this.midiFilter);

				// Remove the old filter from the target
				if (targetMuxer != null)
					targetMuxer.Inputs.Remove(oldFilter);

				// Final removal waits until the entry has passed on any queued MIDI.
				// OnFinishedRouting then disconnects.
				this.midiRoute.BlockAndNotify(OnFinishedRouting);
			}

			// When the source route has actually finished passing over
			// any residue MIDI, then we're free to disconnect
			void OnFinishedRouting()
			{
				Disconnect();
			}

			// When our target is about to stop processing
			void OnTargetWillStop()
			{
				// Sync the main mididata processing thread
				midiRoute.BlockAndRelease();
			}

			// When our target has stropped processing
			void OnTargetDidStop()
			{
				Disconnect();
				owner.OnTargetDidStop(this);
			}


			public void Disconnect()
			{
				// Undoes every hookup made in Activate; targetObject and targetMuxer may be null.
				sourceRouter.Entries.Remove(midiRoute);
				if (targetMuxer != null)
					targetMuxer.Inputs.Remove(midiFilter);
				if (targetObject != null)
				{
					targetObject.ProcessingWillStop -= OnTargetWillStop;
					targetObject.ProcessingDidStop -= OnTargetDidStop;
				}

				midiFilter.Group = null;
				if (outputMidiMonitor!=null)
					outputMidiMonitor.Group = null;

				// Remove from the route list
				owner._connections.Remove(this);
				if (owner._connections.Count == 0)
				{ 
					// With no connections left, drop the shared transpose subscription.
					owner.SharedTranspose = null;
				}

				midiFilter.MidiSource = null;
			}

			public void ConnectOutputMonitor(int probePoint, Action<Obvolio.Core.MidiEvent> callback)
			{
				outputMidiMonitor = new Obvolio.Core.MidiMonitor();
				outputMidiMonitor.DebugName = "MIDI Monitor (output) for " + ((IObjectWithDescription)owner).Description;
				outputMidiMonitor.Callback = callback;
				// Probe point 0 reads before the filter; any other value reads after it.
				outputMidiMonitor.MidiSource = (probePoint == 0 ? midiFilter.PreMonitorSource : midiFilter.PostMonitorSource);
				outputMidiMonitor.Group = midiFilter.Group;
				outputMidiMonitor.DebugName = "MIDI Route";
			}

			public void DisconnectOutputMonitor()
			{
				if (outputMidiMonitor != null)
				{
					outputMidiMonitor.Group = null;
					outputMidiMonitor.MidiSource = null;
					outputMidiMonitor = null;
				}
			}
		}
	}
}
