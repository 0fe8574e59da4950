/*
 * A text field holding a TransportPosition as text: Value parses the text and IsValid reports
 * whether the text parses.
 */
using Obvolio.Utils;
using Topten.GuiKit;

namespace Obvolio
{
    public class TransportPositionField : TextField
    {
        public TransportPositionField()
        {
        }

        public TransportPosition Value
        {
            get
            {
                TransportPosition pos;
                TransportPosition.TryParse(Text, out pos);
                return pos;
            }
            set
            {
                Text = value.Format();
            }
        }

        public bool IsValid
        {
            get
            {
                TransportPosition pos;
                return TransportPosition.TryParse(Text, out pos);
            }
        }

        protected override void OnFocusPresenceChanged()
        {
            if (ActiveFocusPresence == Presence.Absent)
            {
                // Reassigning the parsed value when focus leaves rewrites the text in the form
                // Format produces; text that fails to parse is replaced by whatever TryParse left
                // in pos.
                Value = Value;
            }

            base.OnFocusPresenceChanged();
        }
    }

}
