/*
 * Describes one discovered plugin for storage as JSON and for display and ranking. DisplayCaps
 * builds a readable summary from the descriptive fields, and SuitabilityWeighting lowers the rank
 * of builds for the wrong process bitness.
 */
using Obvolio.Core;
using Topten.JsonKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvolio.Plugins
{
    public class PluginInfo
    {
        [Json("name")]
        public string Name {get; set;}

        [Json("path")]
        public string Path {get; set;}

        /// <summary>
        /// Persisted under "modifiedTime" even though the field is internal.
        /// </summary>
        [Json("modifiedTime")]
        internal DateTime _dateTimeModified;

        [Json("vendor")]
        public string Vendor {get; set;}

        [Json("product")]
        public string Product {get; set;}

        [Json("version")]
        public string Version {get; set;}

        [Json("technology")]
        public string Technology { get; set; }

        [Json("platform")]
        public string Platform { get; set; }

        /// <summary>
        /// Joins technology, each comma-separated capability, platform and "version X", with blanks
        /// dropped. For example, Technology "A", Capabilities "b, c", Platform "x64" and Version
        /// "2" give "A, b, c, x64, version 2".
        /// </summary>
        public string DisplayCaps
        {
            get
            {
                var caps = new List<string>();
                caps.Add(Technology);
                if (Capabilities != null)
                    caps.AddRange(Capabilities.Split(',').Select(x => x.Trim()));
                caps.Add(Platform);
                if (!string.IsNullOrWhiteSpace(Version))
                    caps.Add("version " + Version);

                return string.Join(", ", caps.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        [Json("caps")]
        public string Capabilities { get; set; }

        [Json("id")]
        public string Id {get; set;}

        [Json("category")]
        public PluginCategory Category { get; set; }

        public double SearchScore;

        /// <summary>
        /// Returns -2 when the plugin's bitness differs from the running process. Any Platform
        /// other than "x64", including null, counts as 32-bit.
        /// </summary>
        public double SuitabilityWeighting
        {
            get
            {
                if ((Platform == "x64") != System.Environment.Is64BitProcess)
                    return -2;
                return 0;
            }
        }
    }
}
