/*
 * Reports MIDI routes with a restricted key range to network clients, as a list of min, max,
 * transpose, color and title entries. A GET returns the current set and records it as the last one
 * sent. While the handler is open it listens to the application's KeyRangesChanged event. It fires
 * "keyRangesChanged" only when the newly rendered list differs from that last set. OnOpen and
 * OnClose pair up so the event handler is added and removed once each.
 */
using Obvolio.Core;
using Obvolio.Racks;
using Ease;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Network
{
    class KeyRangesEndPointHandler : EndPointHandler
    {
        public KeyRangesEndPointHandler()
        {

        }

        public override void OnOpen()
        {
            ObvolioApp.Instance.KeyRangesChanged += HandleKeyRangesChanged;
            base.OnOpen();
        }

        public override void OnClose()
        {
            // Unsubscribing stops the application from calling into this handler after it has
            // closed.
            ObvolioApp.Instance.KeyRangesChanged -= HandleKeyRangesChanged;
            base.OnClose();
        }

        void HandleKeyRangesChanged(List<MidiRoute> routes)
        {
            var rtn = RenderKeyRanges(routes);

            // Comparing with _lastSentSet suppresses repeat notifications. When the baseline is
            // still null, any change is sent, even one that yields an empty list.
            if (!AreKeyRangesEqual(rtn, _lastSentSet))
            {
                _lastSentSet = rtn;
                FireEvent("keyRangesChanged", new { keyRanges = _lastSentSet });
            }
        }

        List<KeyRange> RenderKeyRanges(List<MidiRoute> routes)
        {

            // Routes covering the full range 0 to 127 are skipped, so only limited ranges are
            // listed. A route color of -1 falls back to the target object's color, or 0 when the
            // target can't be found; the title is null when there is no target.
            var rtn = from j in routes
                      where j.KeyRangeMin != 0 || j.KeyRangeMax != 127
                      let target = j.Owner.Owner.FindObject(j.TargetKind, j.TargetName)
                      select new KeyRange()
                      {
                          min = j.KeyRangeMin,
                          max = j.KeyRangeMax,
                          transpose = j.Transpose,
                          color = (int)j.KeyRangeColor == -1
                                    ? (target == null ? 0 : (int)target.Color)
                                    : (int)j.KeyRangeColor,
                          title = target == null ? null : j.FormatTarget(),
                      };

            return rtn.ToList();
        }

        /// <summary>
        /// Compares element by element in order, so the same ranges in a different order count as a
        /// change.
        /// </summary>
        bool AreKeyRangesEqual(List<KeyRange> a, List<KeyRange> b)
        {
            if (a == null && b == null)
                return true;
            if (a == null || b == null)
                return false;
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!a[i].IsEqualTo(b[i]))
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Last list reported to the client, by GET or by event; null until the first one.
        /// </summary>
        List<KeyRange> _lastSentSet;

        class KeyRange
        {
            public int min;
            public int max;
            public int transpose;
            public int color;
            public string title;

            public bool IsEqualTo(KeyRange b)
            {
                return min == b.min
                    && max == b.max
                    && transpose == b.transpose
                    && color == b.color
                    && title == b.title;
            }
        }

        [HttpGet]
        [HttpRoute("/")]
        object Get()
        {
            // Resets the baseline, so a later change event fires only if it differs from what this
            // response returned.
            _lastSentSet = RenderKeyRanges(ObvolioApp.Instance.KeyRanges);
            return new { keyRanges = _lastSentSet };
        }
    }
}
