/*
 * Holds the JSON-serialized settings for a driver that combines several audio drivers: a name,
 * overall input and output delays, and a list of sub-driver entries, each with its own driver
 * spec, enabled flag and delays. CreateDriver turns these settings into an AudioDriverMulti and
 * adds one sub-driver for each enabled entry, using best-quality sample-rate conversion. An entry
 * whose driver cannot be created is logged and skipped, so the result can hold fewer sub-drivers
 * than there are enabled entries, or none at all.
 */
using Topten.JsonKit;
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;

namespace Obvolio.Drivers
{
    public class MultiDriverConfig
    {
        [Json("name")]
        public string Name { get; set; }

        [Json("inputDelay")]
        public double InputDelay { get; set; }

        [Json("outputDelay")]
        public double OutputDelay { get; set; }

        [Json("subDrivers")]
        public List<SubDriver> SubDrivers = new List<SubDriver>();

        [Json("subDriver")]
        public class SubDriver
        {
            public SubDriver()
            {
            }

            /// <summary>
            /// A sub-driver built from a spec starts disabled with zero delays, so adding a driver
            /// to the list does not make CreateDriver use it until it is enabled.
            /// </summary>
            public SubDriver(AudioDriverSpec driver)
            {
                Driver = driver;
                Enabled = false;
                InputDelay = 0.0;
                OutputDelay = 0.0;
            }

            public bool DoesMatch(AudioDriverSpec driver)
            {
                return this.Driver.DoesMatch(driver);
            }

            [Json("audioDriver")]
            public AudioDriverSpec Driver { get; set; }

            [Json("enabled")]
            public bool Enabled { get; set; }

            [Json("inputDelay")]
            public double InputDelay { get; set; }

            [Json("outputDelay")]
            public double OutputDelay { get; set; }
        }

        public AudioDriver CreateDriver(CoreEngine engine)
        {
            // The config's Name is passed for both name arguments of the combined driver.
            var drv = new AudioDriverMulti(engine, Name, Name)
            {
                InputDelay = InputDelay,
                OutputDelay = OutputDelay,
            };

            foreach (var d in SubDrivers.Where(x => x.Enabled))
            {
                try
                {
                    var subDrv = new AudioSubDriver()
                    {
                        Driver = new AudioDriver(engine, d.Driver),
                        InputDelay = d.InputDelay,
                        OutputDelay = d.OutputDelay,
                        SrcQuality = SrcQuality.BestQuality,
                    };

                    drv.SubDrivers.Add(subDrv);
                }
                catch (Exception x)
                {
                    // Only this entry is dropped; the loop goes on with the remaining enabled
                    // entries.
                    Log.Write(LogLevel.Warning, "Failed to create subdriver '{0}' for multi-driver config '{1}' - {2}", d.Driver.DisplayName, Name, x.Message);
                }
            }

            return drv;
        }
    }
}
