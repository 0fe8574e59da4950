using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio
{
    /// <summary>
    /// The ControllerDefault presets from the "rackdata.json" resource file
    /// ({"controllerDefaults": [...]}), applied to a binding whose MIDI source matches one:
    /// the port (last part of the source object name), the event kind, the controller number
    /// and the channel. Loaded on first use; no file means no presets.
    /// </summary>
    public class ControllerDefaults
    {
        public const string FileName = "rackdata.json";

        static ControllerDefaults _instance;
        public static ControllerDefaults Instance
        {
            get
            {
                if (_instance == null)
                    _instance = Load(ObvolioApp.Instance?.FindResourceFile(FileName));
                return _instance;
            }
        }

        public static ControllerDefaults Load(string filename)
        {
            if (filename != null)
            {
                try
                {
                    return Json.ParseFile<ControllerDefaults>(filename);
                }
                catch (Exception x)
                {
                    Log.Exception("Failed to load controller defaults - '" + filename + "'", x);
                }
            }
            return new ControllerDefaults();
        }

        [Json("controllerDefaults")]
        public List<ControllerDefault> Defaults { get; set; } = new List<ControllerDefault>();

        public ControllerDefault Find(string sourceObject, MidiControllerEventKind kind, int controller, long channel)
        {
            if (Defaults == null)
                return null;

            return Defaults.FirstOrDefault(d =>
                d != null &&
                (string.IsNullOrEmpty(d.PortName) || (sourceObject != null &&
                    (string.Equals(sourceObject, d.PortName, StringComparison.OrdinalIgnoreCase) ||
                     sourceObject.EndsWith("." + d.PortName, StringComparison.OrdinalIgnoreCase)))) &&
                d.SourceMidiEventKind == kind &&
                (d.SourceControllers == null || d.SourceControllers.Length == 0 || d.SourceControllers.Contains(controller)) &&
                (channel < 0 || channel > 15 || (d.MidiChannelMask & (1 << (int)channel)) != 0));
        }

        /// <summary>
        /// Applies the matching preset's values (only those it sets) to the binding. Returns
        /// true when a preset was applied.
        /// </summary>
        public bool UpdateBinding(Binding binding)
        {
            var sourcePoint = binding.ResolveSourceBindingPoint();
            if (!sourcePoint.IsMidi)
                return false;

            var d = Find(binding.SourceObject, binding.SourceMidiEventKind, binding.SourceController, sourcePoint.Id);
            if (d == null)
                return false;

            if (d.ControllerEncoding.HasValue)
                binding.ControllerEncoding = d.ControllerEncoding.Value;
            if (d.SourceRangeMin.HasValue)
                binding.SourceRangeMin = d.SourceRangeMin.Value;
            if (d.SourceRangeMax.HasValue)
                binding.SourceRangeMax = d.SourceRangeMax.Value;
            if (d.CurveKind.HasValue)
                binding.CurveKind = d.CurveKind.Value;
            if (d.CurveAmount.HasValue)
                binding.CurveAmount = d.CurveAmount.Value;
            if (d.RelativeScaling.HasValue)
                binding.RelativeScaling = d.RelativeScaling.Value;
            return true;
        }
    }
}
