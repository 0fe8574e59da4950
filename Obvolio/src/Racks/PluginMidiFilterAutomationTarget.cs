/*
 * Lets a MIDI filter automate ten plugin-wide controls, each given a negative parameter id.
 * Parameter names are listed by walking the id range downward. Incoming automation values become
 * property changes on the owning plugin: on/off controls switch at 0.5, linear gain and wet/dry
 * pass the value through, curved gain goes through the app's gain curve, and pan and fade are
 * rescaled from 0..1 to -1..1.
 */
using System.Collections.Generic;
using Obvolio.Core;

namespace Obvolio.Racks
{
    public class PluginMidiFilterAutomationTarget : GenericMidiFilterAutomationTarget
    {
        Plugin _owner;
        public PluginMidiFilterAutomationTarget(Plugin owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// The ids run consecutively downward from -1, and _Count sits one step past the last real
        /// id to mark the end of the range. A new entry must go before _Count, with _Count moved
        /// down by one, or GetParametersById will not list it.
        /// </summary>
        enum ID : int
        {
            Suspend = -1,
            Bypass = -2,
            Solo = -3,
            SoloExclusive = -4,
            SoloControl = -5,
            GainCurved = -6,
            GainLinear = -7,
            WetDry = -8,
            Pan = -9,
            Fade = -10,

            _Count = -11,
        }

        /// <summary>
        /// Any id outside -1..-10 falls to the default branch and gets "N/A".
        /// </summary>
        public override string GetParameterNameById(long id)
        {
            switch ((ID)id)
            {
                case ID.Suspend: return Translation.T("Suspend");
                case ID.Bypass: return Translation.T("Bypass");
                case ID.Solo: return Translation.T("Solo");
                case ID.SoloExclusive: return Translation.T("Solo Exclusive");
                case ID.SoloControl: return Translation.T("Solo Control");
                case ID.GainCurved: return Translation.T("Gain (Curved)");
                case ID.GainLinear: return Translation.T("Gain (Linear)");
                case ID.WetDry: return Translation.T("Wet/Dry");
                case ID.Pan: return Translation.T("Pan");
                case ID.Fade: return Translation.T("Fade");

                default:
                    return "N/A";
            }
        }

        public override IEnumerable<KeyValuePair<long, string>> GetParametersById()
        {
            // The loop counts down from -1 and stops before _Count (-11), so it yields ten pairs
            // in enum order.
            for (int i = -1; i > (int)ID._Count; i--)
            {
                yield return new KeyValuePair<long, string>(i, GetParameterNameById(i));
            }
        }

        /// <summary>
        /// An id that is not in the enum matches no case and has no effect.
        /// </summary>
        public override void OnAutomationEventById(long index, double value)
        {
            switch ((ID)index)
            {
                case ID.Suspend:
                    // On/off controls treat a value of 0.5 or more as on: 0.49 sets Run and 0.5
                    // sets Suspend.
                    _owner.RunMode = value >= 0.5 ? RunMode.Suspend : RunMode.Run;
                    break;

                case ID.Bypass:
                    _owner.AudioBypass = value >= 0.5;
                    break;

                case ID.Solo:
                    _owner.Solo = value >= 0.5;
                    break;

                case ID.SoloExclusive:
                    // Exclusive solo is set through the plugin's own Owner, which is passed the
                    // plugin and the on/off flag. The other switches set a property on the plugin
                    // directly.
                    _owner.Owner.SetSoloExclusive(_owner, value >= 0.5);
                    break;

                case ID.SoloControl:
                    _owner.SoloControl = value >= 0.5;
                    break;

                case ID.GainCurved:
                    // Curved gain maps the 0..1 position through the app-wide
                    // MidiGainControlCurve. Linear gain, below, uses the value unchanged.
                    _owner.Gain = (float)ObvolioApp.Instance.MidiGainControlCurve.PositionToScalar(value);
                    break;

                case ID.GainLinear:
                    _owner.Gain = (float)value;
                    break;

                case ID.WetDry:
                    _owner.WetDryBalance = (float)value;
                    break;

                case ID.Pan:
                    // Rescales 0..1 to -1..1: 0 gives -1, 0.5 gives 0 and 1 gives +1. Fade uses
                    // the same mapping.
                    _owner.PanPosition = (float)(value * 2 - 1);
                    break;

                case ID.Fade:
                    _owner.FadePosition = (float)(value * 2 - 1);
                    break;
            }
        }
    }
}
