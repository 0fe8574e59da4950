/*
 * Multi-driver variant whose sub-driver list is mirrored into the engine. Additions, removals and
 * moves in SubDrivers are replayed by position through InsertItem, RemoveItem and MoveItem.
 */
using System.Linq;
using System.Resources;

namespace Obvolio.Core
{
	public class AudioDriverMulti : AudioDriver
	{
        public AudioDriverMulti(CoreEngine engine, string id, string name) : base(engine, new AudioDriverSpec(AudioDriverType.Multi, id, name))
        {
            _subDrivers.onItemAdded = (pos, item) => InsertItem(pos, item.Handle);
            _subDrivers.onItemRemoved = (pos, item) => RemoveItem(pos);
            _subDrivers.onItemMoved = (from, to) => MoveItem(from, to);
        }

        /// <summary>
        /// InputDelay and OutputDelay are plain stored values; nothing here forwards them to the
        /// engine.
        /// </summary>
        public double InputDelay
        {
            get;
            set;
        }

        public double OutputDelay
        {
            get;
            set;
        }

        ObservableList<AudioSubDriver> _subDrivers = new ObservableList<AudioSubDriver>();
        public ObservableList<AudioSubDriver> SubDrivers
        {
            get => _subDrivers;
        }
    }
}
