/*
 * Binding states, numbered 0 to 2: Active, Inactive and Error.
 */
namespace Obvolio
{
    public enum BindingState
    {
        Active = 0,
        Inactive = 1,
        Error = 2,
    }
}
