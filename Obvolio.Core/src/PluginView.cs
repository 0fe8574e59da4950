/*
 * Wraps one native plugin editor view created by PluginHost.CreateView and forwards lifecycle,
 * focus, mouse-wheel, idle and scale calls to it by operation code. Size changes are staged: width
 * and height are sent separately, then an action code makes the plugin use them, and the result is
 * read back through GetWidth and GetHeight. The plugin can also ask to be resized through a
 * callback registered in the constructor, which reaches the host through RequestResize.
 */
using System;

namespace Obvolio.Core
{
    public partial class PluginView : InteropObject
    {
        private PluginHost _owner;
        /// <summary>
        /// Held in a field so the callback delegate stays reachable while the plugin may call it.
        /// </summary>
        private Action _resizeRequestCallback;

        internal PluginView(PluginHost Owner, IntPtr handle) : base(handle)
        {
            _owner = Owner;

            _resizeRequestCallback = onResizeRequestCallback;
            Invoke(InvokeID.SetResizeRequestCallback, _resizeRequestCallback);
        }

        /// <summary>
        /// Reads the view's current size from the plugin and passes it to RequestResize; nothing
        /// happens if no handler is set.
        /// </summary>
        void onResizeRequestCallback()
        {
            if (RequestResize != null)
                RequestResize(GetSize());
        }


        public void CreateView(IntPtr parent)
        {
            Invoke(InvokeID.Create, parent);
        }

        public void DestroyView()
        {
            Invoke(InvokeID.Destroy);
        }

        public void SetFrame(IntPtr parent)
        {
            Invoke(InvokeID.SetFrame, parent);
        }

        public struct Size
        {
            public float Width;
            public float Height;

            public Size(float w, float h)
            {
                Width = w;
                Height = h;
            }

            public override string ToString()
            {
                return $"{Width}x{Height}";
            }

            /// <summary>
            /// Scales both sides: 100x50 * 2 gives 200x100, and division does the reverse.
            /// </summary>
            public static Size operator *(Size size, float factor)
            {
                return new Size(size.Width * factor, size.Height * factor);
            }

            public static Size operator /(Size size, float factor)
            {
                return new Size(size.Width / factor, size.Height / factor);
            }

        }

        /// <summary>
        /// A plain delegate field rather than an event, so assigning it replaces any earlier
        /// handler.
        /// </summary>
        public Action<Size> RequestResize;

        /// <summary>
        /// Width and height must both be sent before Resize, which applies them.
        /// </summary>
        public void SetSize(Size size)
        {
            Invoke(InvokeID.SetWidth, size.Width);
            Invoke(InvokeID.SetHeight, size.Height);
            Invoke(InvokeID.Resize);
        }

        Size GetSize()
        {
            return new Size()
            {
                Width = GetFloat(InvokeID.GetWidth, 0),
                Height = GetFloat(InvokeID.GetHeight, 0),
            };
        }

        /// <summary>
        /// Asks the plugin to refresh its size before reading it back.
        /// </summary>
        public Size QuerySize()
        {
            Invoke(InvokeID.QuerySize);
            return GetSize();
        }

        /// <summary>
        /// Sends the proposed size, lets the plugin adjust it, and returns the adjusted size as
        /// read back.
        /// </summary>
        public Size ConstrainSize(Size size)
        {
            Invoke(InvokeID.SetWidth, size.Width);
            Invoke(InvokeID.SetHeight, size.Height);
            Invoke(InvokeID.ConstrainSize);
            return GetSize();
        }

        public void OnGotFocus()
        {
            Invoke(InvokeID.OnGotFocus);
        }

        public void OnLostFocus()
        {
            Invoke(InvokeID.OnLostFocus);
        }

        public void OnMouseWheel(float delta)
        {
            Invoke(InvokeID.OnMouseWheel, delta);
        }

        public void OnIdle()
        {
            Invoke(InvokeID.Idle);
        }

        public void SetScale(double scale)
        {
            Invoke(InvokeID.SetScale, scale);
        }

        /// <summary>
        /// Explicit numbers fix each code's value regardless of declaration order.
        /// </summary>
        enum InvokeID
        {
            Create = 0,
            Destroy = 1,
            SetFrame = 2,

            SetWidth = 3,
            SetHeight = 4,
            GetWidth = 5,
            GetHeight = 6,

            QuerySize = 7,
            Resize = 8,
            ConstrainSize = 9,
            CanResize = 10,

            OnGotFocus = 11,
            OnLostFocus = 12,

            OnKeyDown = 13,
            OnKeyUp = 14,
            OnMouseWheel = 15,

            SetResizeRequestCallback = 16,

            Idle = 17,

            SetScale = 18,
        }
    }
}
