/*
 * Callback contract that receives each changed audio peak value as a float.
 */
namespace Obvolio
{
    public interface IAudioPeakBindingListener
    {
        void OnAudioPeakChanged(float value);
    }
}
