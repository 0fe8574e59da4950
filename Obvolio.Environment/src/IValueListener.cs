namespace Obvolio
{
    /// <summary>
    /// Receives change notifications from an IValue
    /// </summary>
    public interface IValueListener
    {
        void OnValueChanged(IValue value);
    }
}
