/*
 * Wraps a route together with the name, kind and list position of the object that owned it, so the
 * route can be tied back to that owner later. Only the name, kind and route are written to JSON.
 */
using System;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class SourceRoute
    {
        public SourceRoute(Route route)
        {
            Route = route;

            if (route.Owner != null)
            {
                SourceName = route.Owner.Name;
                SourceKind = route.Owner.Kind;
                // IndexOf gives -1 if the route is not in its owner's list.
                SourcePosition = route.Owner.Routes.IndexOf(route);
            }
            else
            {
                // -1 marks that no position is known.
                SourcePosition = -1;
            }
        }

        public SourceRoute()
        {
            SourcePosition = -1;
        }

        /// <summary>
        /// Not serialized, so a SourceRoute made by the parameterless constructor starts at -1.
        /// </summary>
        internal int SourcePosition { get; set; }

        [Json("sourceName")]
        public string SourceName { get; set; }

        [Json("sourceKind")]
        public RoutableObjectKind SourceKind { get; set; }

        [Json("route")]
        public Route Route { get; set; }
    }
}
