/*
 * Wraps a native shell server object. Name properties cache their value and push it to native, and
 * Start and Stop forward directly. Callbacks for instance activation and document opening are
 * handed to native as delegates held in fields. A P/Invoke entry into ObvolioCore updates shell
 * registry entries for a prog id, file extensions and icon.
 */
namespace Obvolio.Core
{
    using System;
    using System.Runtime.InteropServices;
    using Obvolio.Utils;

    public class ShellServer : InteropObject
    {
        enum InvokeID
        {
            SetServerName,
            SetAppName,
            Start,
            Stop,
            ActivateExistingInstance,
            SetOnActivateInstance,
            SetOnOpenDocument,
            RegServerAsAdmin,
            UnregServerAsAdmin,
            IsSupported,
        }

        public ShellServer() : base(Interop.Construct(ObjectID.ShellServer))
        {
        }

        string _serverName;
        public string ServerName
        {
            get
            {
                return _serverName;
            }

            // The getter returns the stored value and never queries native.
            set
            {
                _serverName = value;
                Invoke((int)InvokeID.SetServerName, value);
            }
        }

        string _appName;
        public string AppName
        {
            get
            {
                return _appName;
            }
            set
            {
                _appName = value;
                Invoke((int)InvokeID.SetAppName, value);
            }
        }

        public void Start()
        {
            Invoke((int)InvokeID.Start);
        }

        public void Stop()
        {
            Invoke((int)InvokeID.Stop);
        }

        /// <summary>
        /// Asks an instance already serving ServerName to come forward; true if there was one.
        /// </summary>
        public bool ActivateExistingInstance()
        {
            return Invoke((int)InvokeID.ActivateExistingInstance).ToInt32() != 0;
        }

        Action _onActivateInstance;
        public Action OnActivateInstance
        { 
            get
            {
                return _onActivateInstance;
            }

            // The delegate is kept in a field as well as passed to native, so it stays reachable
            // while this object lives.
            set
            {
                _onActivateInstance = value;
                Invoke((int)InvokeID.SetOnActivateInstance, value);
            }
        }

        Action<string> _onOpenDocument;
        ActionStr _onOpenDocumentStub;
        public Action<string> OnOpenDocument
        {
            get
            {
                return _onOpenDocument;
            }

            // Native receives an ActionStr stub that calls whatever _onOpenDocument holds at call
            // time; the stub is kept in a field so it stays reachable.
            set
            {
                _onOpenDocumentStub = (filename) =>
                {
                    _onOpenDocument(filename);
                };
                _onOpenDocument = value;
                Invoke((int)InvokeID.SetOnOpenDocument, _onOpenDocumentStub);
            }
        }

        /// <summary>
        /// Returns the native result code unchanged; UnregisterServerAsAdmin does the same.
        /// </summary>
        public int RegisterServerAsAdmin(string filename)
        {
            return Invoke((int)InvokeID.RegServerAsAdmin, filename).ToInt32();
        }

        public int UnregisterServerAsAdmin(string filename)
        {
            return Invoke((int)InvokeID.UnregServerAsAdmin, filename).ToInt32();
        }

        /// <summary>
        /// Each string argument is marshalled as a UTF-16 pointer, and the int result comes
        /// straight from the native function.
        /// </summary>
        [DllImport("ObvolioCore")]
        public static extern int UpdateShellRegistry(
            bool bRegister,
            bool bOverwrite,
            [MarshalAs(UnmanagedType.LPWStr)] string BaseProgId,
            [MarshalAs(UnmanagedType.LPWStr)] string AppDisplayName,
            [MarshalAs(UnmanagedType.LPWStr)] string Module,
            [MarshalAs(UnmanagedType.LPWStr)] string SongExtension,
            [MarshalAs(UnmanagedType.LPWStr)] string SetListExtension,
            [MarshalAs(UnmanagedType.LPWStr)] string LicenseFileExtension, 
            [MarshalAs(UnmanagedType.LPWStr)] string IconFile);
    }
}
