namespace Obvolio
{
    /// <summary>
    /// A live value that tells its listeners when it changes (e.g. an onscreen keyboard
    /// controller value). The variable resolver shows Value and monitors it through a listener.
    /// </summary>
    public interface IValue
    {
        object Value { get; }
        void AddListener(IValueListener listener);
        void RemoveListener(IValueListener listener);
    }
}
