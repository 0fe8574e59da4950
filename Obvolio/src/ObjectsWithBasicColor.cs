/*
 * Presents a group of objects as one coloured object. Reading Color returns the shared colour when
 * every target has the same one, and returns (BasicColor)(-1) when they differ or the group is
 * empty. Writing Color sets the value on each target in list order. Optional callbacks run before,
 * during and after that loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio
{
    public class ObjectsWithBasicColor : IObjectWithBasicColor
    {
        List<IObjectWithBasicColor> _targets;            

        public ObjectsWithBasicColor(IEnumerable<IObjectWithBasicColor> targets)
        {
            // The sequence is copied into a list once, so later changes to the passed-in sequence
            // don't change the group.
            _targets = targets.ToList();
        }

        public Action OnWillApply;
        public Action OnDidApply;
        public Action<IObjectWithBasicColor> OnApply;


        public BasicColor Color
        {
            get
            {
                var first = _targets.FirstOrDefault();
                if (first != null)
                {
                    var color = first.Color;
                    if (!_targets.All(x => x.Color == color))
                        return (BasicColor)(-1);
                    return color;
                }
                return (BasicColor)(-1);
            }

            set
            {
                // OnApply is raised for each target as it is recoloured; the will/did pair brackets the loop.
                if (OnWillApply != null)
                    OnWillApply();
                _targets.ForEach(x => {
                    x.Color = value;
                    if (OnApply != null)
                        OnApply(x);
                });
                if (OnDidApply != null)
                    OnDidApply();
            }
        }
    }
}
