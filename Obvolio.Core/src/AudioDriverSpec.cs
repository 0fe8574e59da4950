/*
 * Identifies an audio driver by type, id and name, and builds display and comparison strings from
 * them. DiscoverAll asks the engine to enumerate drivers and wraps each reported triple in a spec.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.InteropServices;
using Topten.JsonKit;

namespace Obvolio.Core
{
    /// <summary>
    /// A class to uniquely identify an audio driver.  Used by DiscoverAll
    /// </summary>
	public class AudioDriverSpec
	{
        /// <summary>
        /// Leaves type, name and id at their defaults.
        /// </summary>
        public AudioDriverSpec()
        {

        }

        public AudioDriverSpec(AudioDriverType type, string id, string name)
        {
            _type = type;
            _name = name;
            _id = id;
        }

        [Json("type")]
        AudioDriverType _type;
        public AudioDriverType Type => _type;

        [Json("name")]
        string _name;
        public string Name => _name;

        [Json("id")]
        string _id;
        public string ID => _id;


        /// <summary>
        /// For example, type Asio, id "abc" and name "Card" give "Asio:abc:Card". Two specs match
        /// only when all three parts format the same.
        /// </summary>
        public string Key
        {
            get
            {
                return string.Format("{0}:{1}:{2}", Type, ID, Name);
            }
        }

        public string DisplayName
        {
            get
            {
                switch (Type)
                {
                    case AudioDriverType.Null:
                        return "Null Audio";

                    case AudioDriverType.Asio:
                        return string.Format("ASIO - {0}", Name);

                    case AudioDriverType.WASAPIOut:
                        return string.Format("WASAPI Out - {0}", Name);

                    case AudioDriverType.Multi:
                        return Name;

                    // Any type other than the four listed throws.
                    default:
                        throw new InvalidOperationException("Internal driver list error");
                }
            }
        }

        public bool DoesMatch(AudioDriverSpec other)
        {
            // A null spec never matches.
            if (other == null)
                return false;

            return other.Key == Key;
        }

        public static List<AudioDriverSpec> DiscoverAll()
        {
            var list = new List<AudioDriverSpec>();
            Interop.EnumerateAudioDrivers((type, id, name) => list.Add(new AudioDriverSpec(type, id, name)));
            return list;
        }
	}
}
