/*
 * Opens a batch of racks and reports progress to an optional site. IRackOpener.OpenRack queues
 * racks and adds up object and plugin totals. Process then loads the referenced and embedded
 * racks, opens each queued rack in order, and finally unloads those helper racks. This instance is
 * passed as the progress object to those loads and opens. The object callbacks advance the
 * counters and ask the site whether to continue. If opening fails, the queued racks are unloaded
 * and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;

namespace Obvolio.Racks
{
    /// <summary>
    /// Implements the ILoadProgress service and provides the progress updates
    /// when loading / unloading arrangements.
    /// </summary>
    public class LoadProgress : IRackOpener, IRackLoadProgress, ILoadProgress
    {
        /// <summary>
        /// Queue order is the opening order, and CloseRack relies on it.
        /// </summary>
        List<RackBase> _racksToOpen = new List<RackBase>();

        // Constructor
        public LoadProgress(ObvolioApp app)
        {
            _application = app;
            _site = app.LoadProgressSite;
        }

        #region IRackOpener
        void IRackOpener.OpenRack(RackBase rack)
        {
            _racksToOpen.Add(rack);
            // Totals are fixed when racks are queued, so ILoadProgress reports the full work
            // before opening starts.
            _totalObjects += rack.Objects.Count;
            _totalPlugins += rack.Objects.Count(x => x is Plugin);
        }

        void IRackOpener.CloseRack(RackBase rack)
        {
            // Racks at positions below _openedRacks have completed Open in Process, and only those
            // are closed here.
            int index = _racksToOpen.IndexOf(rack);
            if (index < _openedRacks)
                rack.Close();
        }
        #endregion

        #region IRackLoadProgress
        void IRackLoadProgress.ObjectOpening(RoutableObject obj)
        {
            if (obj is Plugin)
            {
                // The index is bumped before the plugin opens, so the first plugin reports index
                // 1.
                _currentPluginIndex++;
                _currentPlugin = obj as Plugin;
            }

            if (_site != null)
            {
                // When the site returns false, the resulting OperationCanceledException leaves
                // this callback. If it is raised while the racks are opening, Process unloads the
                // queued racks and rethrows.
                if (!_site.OnContinueLoad(this))
                    throw new OperationCanceledException();
            }
        }

        void IRackLoadProgress.ObjectOpened(RoutableObject obj)
        {
            _openedObjects++;
            if (obj is Plugin)
            {
                _openedPlugins++;
            }

            if (_site != null)
            {
                if (!_site.OnContinueLoad(this))
                    throw new OperationCanceledException();
            }
        }
        #endregion

        // Run the load operation
        public void Process()
        {
            Log.WriteLine("Load operation starting");

            using (Log.Indent())
            {
                int totalRacks = _racksToOpen.Count;

                // Inform start
                if (_site != null)
                    _site.OnStartLoad(this);

                // Load referenced racks
                List<Rack> loadedReferencedRacks = new List<Rack>();
                try
                {
                    // Racks reached through the queued racks' linked hosts are loaded only for
                    // this operation, and the finally block unloads them again.
                    var allHosts = _racksToOpen.SelectMany(x => x.LinkedRackHosts).ToList();
                    var referencedHosts = allHosts.Select(x=>x.RackFile).ToList();
                    foreach (var file in referencedHosts)
                    {
                        try
                        {
                            // A failed reference load is swallowed, so one bad reference does not
                            // stop the others from loading.
                            var rack = _application.RackManager.Load<Rack>(file, null, this);
                            loadedReferencedRacks.Add(rack);
                        }
                        catch
                        {
                            // Ignore exceptins loading referenced racks, probably file not found
                            // or something will be caught trying to open the reference
                        }
                    }

                    // Embedded racks inside the queued racks are loaded too and added to the same
                    // list, so they are also released at the end.
                    var allEmbedded = _racksToOpen.SelectMany(x => x.AllEmbeddedObjects).OfType<RackHost>().Where(x => x.IsEmbedded).ToList();
                    foreach (var rackHost in allEmbedded)
                    {
                        try
                        {
                            _application.RackManager.LoadEmbeddedRack(rackHost.EmbeddedRack, this);
                            loadedReferencedRacks.Add(rackHost.EmbeddedRack);
                        }
                        catch
                        {
                            // Ignore exception loading embedded rack, probably a problem with the plugin it contains
                        }
                    }

                    // Open the racks
                    for (int i = 0; i < _racksToOpen.Count; i++)
                    {
                        _racksToOpen[i].Open(_application.Environment, this);
                        // This is set only after Open returns. If the second of three racks fails,
                        // it stays at 1 and CloseRack closes just the first.
                        _openedRacks = i + 1;
                    }
                }
                catch
                {
                    // Revert
                    for (int i=0; i<totalRacks; i++)
                    {
                        // Unloads every queued rack, using the count captured before loading
                        // began.
                        _application.RackManager.Unload(_racksToOpen[i], this);
                    }

                    throw;
                }
                finally
                {
                    // Runs on both success and failure, so the temporary racks are always released
                    // and OnFinishLoad always follows OnStartLoad.
                    loadedReferencedRacks.ForEach(x => _application.RackManager.Unload(x, null));

                    // Inform finish
                    if (_site != null)
                        _site.OnFinishLoad(this);
                }
            }

            Log.WriteLine("Load operation finished");
        }

        #region ILoadProgress
        int ILoadProgress.TotalRacks => _racksToOpen.Count;
        int ILoadProgress.TotalObjects => _totalObjects;
        int ILoadProgress.TotalPlugins => _totalPlugins;
        int ILoadProgress.OpenedRacks => _openedRacks;
        int ILoadProgress.OpenedObjects => _openedObjects;
        int ILoadProgress.OpenedPlugins => _openedPlugins;
        Plugin ILoadProgress.CurrentPlugin => _currentPlugin;
        int ILoadProgress.CurrentPluginIndex => _currentPluginIndex;
        #endregion

        #region State
        ObvolioApp _application;
        ILoadProgressSite _site;

        int _openedRacks;

        int _totalObjects;
        int _totalPlugins;
        int _openedObjects;
        int _openedPlugins;

        Plugin _currentPlugin;
        int _currentPluginIndex;
        #endregion
    }

}
