/*
 * Static wrapper over the native UI block. Block and Unblock enter and leave it. Each callback
 * setter stores the delegate in a static field before registering it natively, which keeps the
 * delegate referenced after registration.
 */
namespace Obvolio.Core
{
    public static class UIBlock
    {
        public static void Block()
        {
            Interop.EnterUIBlock();
        }

        public static void Unblock()
        {
            Interop.LeaveUIBlock();
        }

        static UIBlockFilterCallback _filterCallback;
        public static UIBlockFilterCallback FilterCallback
        {
            get { return _filterCallback; }
            set { _filterCallback = value; Interop.SetUIBlockFilterCallback(_filterCallback); }
        }

        static UIBlockCallback _callback;
        public static UIBlockCallback Callback
        {
            get { return _callback; }
            set { _callback = value; Interop.SetUIBlockCallback(_callback); }
        }
    }
}
