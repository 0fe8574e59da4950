/*
 * Holds the routable objects and the source routes that feed them, with both lists read from JSON
 * into their existing instances. Objects are found by kind and name together, so a rename must
 * first update every route that targets the object under its old name. State cleanup reaches every
 * object and every source route that carries state. After loading, each embedded rack inside a
 * host object is told that the load has finished.
 */
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class RoutableObjectSet : IJsonLoaded
    {
        [Json("objects", KeepInstance=true)]
        public List<RoutableObject> Objects = new List<RoutableObject>();

        [Json("sourceRoutes", KeepInstance = true)]
        public List<SourceRoute> SourceRoutes = new List<SourceRoute>();

        [Json("originalInstanceID")]
        public string OriginalInstanceID { get; set; }

        public RoutableObjectSet()
        {
        }

        public RoutableObject FindObject(RoutableObjectKind kind, string name)
        {
            // Returns null when no object matches both values; the same name under a different
            // kind is a different object.
            return Objects.FirstOrDefault(x => x.Kind == kind && x.Name == name);
        }

        public void RenameObject(RoutableObject obj, string newName)
        {
            // Captured before anything changes, because the route filters below compare against
            // the old name and obj.Name is only overwritten at the end.
            string oldName = obj.Name;

            // Scans routes owned by every object in the set, including obj's own routes if one of
            // them targets obj itself.
            foreach (var bp in Objects.SelectMany(x => x.Routes).Where(x => x.TargetKind == obj.Kind && x.TargetName == oldName))
            {
                bp.ObjectRenamed(obj.Kind, oldName, newName);
            }

            // Source routes are not owned by any object in Objects, so they need their own pass.
            foreach (var sp in SourceRoutes.Where(x => x.Route.TargetKind == obj.Kind && x.Route.TargetName == oldName))
            {
                sp.Route.ObjectRenamed(obj.Kind, oldName, newName);
            }

            // Routes owned by obj carry their owner's name, which is updated separately from the
            // routes that target obj.
            foreach (var bp in obj.Routes)
            {
                bp.OwnerRenamed(newName);
            }

            obj.Name = newName;
        }

        public void DeleteStates(HashSet<long> excluding)
        {
            // Each state manager keeps only the state ids listed in excluding and removes the
            // rest.
            AllObjectsWithState.ForEach(x => x.StateManager.DeleteStates(excluding));
        }

        /// <summary>
        /// Yields objects first and then source routes, and reads both lists only when enumerated.
        /// </summary>
        private IEnumerable<IObjectWithState> AllObjectsWithState
        {
            get
            {
                foreach (var ob in Objects.OfType<IObjectWithState>())
                    yield return ob;
                foreach (var ob in SourceRoutes.Select(x => x.Route).OfType<IObjectWithState>())
                    yield return ob;
            }
        }

        public void OnJsonLoaded(IJsonReader r)
        {
            // Tell all embedded racks that the json has been loaded.
            foreach (var ob in Objects)
            {
                var host = ob as RackHost;
                // Objects that are not hosts, and hosts that are not embedded, are skipped.
                if (host != null && host.IsEmbedded)
                {
                    host.EmbeddedRack.Bindings.OnDidLoad();
                }
            }
        }

    }
}
