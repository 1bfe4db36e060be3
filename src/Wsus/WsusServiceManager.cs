/*
 * Wraps the Windows Update service-manager COM object created from the
 * Microsoft.Update.ServiceManager ProgID through WsusObject, which supplies _dispatch. The client
 * application ID is set during construction. Each property accessor and RegisterService checks
 * _isDisposed first, so calls made after DoDispose throw ObjectDisposedException.
 */
using System;

namespace WindowsAgent.Wsus
{
    public class WsusServiceManager : WsusObject<IServiceManager2>
    {
        private bool _isDisposed;

        public WsusServiceManager()
            : base("Microsoft.Update.ServiceManager")
        {
            // Runs after the base constructor, so _dispatch already exists; going through the
            // setter also applies the disposed check.
            ClientApplicationID = "NorroroEndpointManagement";
        }

        public string ClientApplicationID
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return _dispatch.ClientApplicationID;
            }
            set
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                _dispatch.ClientApplicationID = value;
            }
        }

        public IUpdateServiceRegistration RegisterWithAU()
        {
            // Adds a fixed service ID with all three flags, 1 | 2 | 4 = 7, and an empty cab path
            // instead of the null default.
            return RegisterService(new Guid("7971f918-a847-4430-9279-4a52d1efe18d"), AddServiceFlag.AllowPendingRegistration | AddServiceFlag.AllowOnlineRegistration | AddServiceFlag.RegisterServiceWithAU, "");
        }

        public IUpdateServiceRegistration RegisterService(Guid serviceId, AddServiceFlag flags, string cabFile = null)
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            return _dispatch.AddService2(serviceId.ToString(), (int)flags, cabFile);
        }

        protected override void DoDispose()
        {
            // Set before the base cleanup runs, so any later call fails on this flag.
            _isDisposed = true;
            base.DoDispose();
        }
    }

    /// <summary>
    /// The values are powers of two, so they combine into one int for AddService2.
    /// </summary>
    [Flags]
    public enum AddServiceFlag
    {
        AllowPendingRegistration = 1,
        AllowOnlineRegistration = 2,
        RegisterServiceWithAU = 4
    }
}
