/*
 * Registers a window to be sent device-change messages for USB device interfaces, and later
 * releases that registration. RegisterUsbDeviceNotification builds a filter for the USB device
 * interface class, copies it into unmanaged memory and passes it to RegisterDeviceNotification.
 * The returned handle is kept in one static field, which UnregisterUsbDeviceNotification releases
 * and clears, so a second registration replaces the stored handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Gartenia.Tools.TachoSync.Configurator.Code
{
    /// <summary>
    /// Has Windows send WM_DEVICECHANGE to a window when a USB device arrives or is removed.
    /// </summary>
    internal static class UsbNotification
    {
        private const int DbtDevtypDeviceinterface = 5;
        private static readonly Guid GuidDevinterfaceUsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        private static IntPtr notificationHandle;

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            var filter = new DevBroadcastDeviceinterface
            {
                DeviceType = DbtDevtypDeviceinterface,
                ClassGuid = GuidDevinterfaceUsbDevice
            };
            // The size is read from the marshalled struct once it is filled in, and Windows reads
            // this field to know how large the filter is.
            filter.Size = Marshal.SizeOf(filter);

            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                // Flags 0 means the recipient is a window handle; a failed call returns
                // IntPtr.Zero, which the unregister guard then skips.
                notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            }
            finally
            {
                // Freed in finally, so the unmanaged buffer is released even when marshalling or
                // registration throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static void UnregisterUsbDeviceNotification()
        {
            // Makes unregistering without a successful registration, or a second time, do nothing.
            if (notificationHandle == IntPtr.Zero)
                return;

            UnregisterDeviceNotification(notificationHandle);
            notificationHandle = IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Sequential layout mirrors DEV_BROADCAST_DEVICEINTERFACE: size, device type, reserved,
        /// class GUID, then the first character of the variable-length name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }
    }
}
