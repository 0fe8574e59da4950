using Topten.JsonKit;

namespace Obvolio.Core
{
    /// <summary>
    /// Driver settings saved as JSON under the keys shown in the attributes.
    /// </summary>
    public class AudioDriverSettings
    {
        [JsonAttribute("sampleRate")]
        public int SampleRate
        {
            get => _sampleRate;
            set
            {
                // Previously Obvolio had a shared mode toggle button
                // and we'd store -1 to mean shared mode.
                // Now shared mode is part of the driver settings
                // so this handles conversion.
                if (value == -1)
                {
                    _sampleRate = 44100;
                    SharedMode = true;
                    return;
                }

                _sampleRate = value;
            }
        }

        [JsonAttribute("bufferSize")]
        public int BufferSize
        {
            get;
            set;
        }

        [JsonAttribute("sharedMode")]
        public bool SharedMode
        {
            get;
            set;
        }

        int _sampleRate;
    }
}
