namespace Obvolio
{
    /// <summary>
    /// A control that takes a typed value ("quick entry"). Throws InvalidOperationException with
    /// a message for text it can't use; returns true when it took the value.
    /// </summary>
    public interface IQuickEntry
    {
        bool OnQuickEntry(string str);
    }
}
