// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>An IColor of the stand-in theme: a base colour with optional per-state colours.</summary>
    public class StateColor : IColor
    {
        readonly Dictionary<ControlState, Color> _states = new Dictionary<ControlState, Color>();

        public StateColor(Color normal)
        {
            Normal = normal;
        }

        public Color Normal { get; }

        public StateColor With(ControlState state, Color color)
        {
            _states[state] = color;
            return this;
        }

        public Color Resolve(ControlState state)
        {
            Color found = Normal;
            int best = 0;
            foreach (var kv in _states)
            {
                if (kv.Key != 0 && (state & kv.Key) == kv.Key)
                {
                    int bits = System.Numerics.BitOperations.PopCount((uint)kv.Key);
                    if (bits > best)
                    {
                        best = bits;
                        found = kv.Value;
                    }
                }
            }
            return found;
        }
    }
}
