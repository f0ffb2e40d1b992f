using System;
using System.Runtime.InteropServices;

namespace CyneRex.WebSetup
{
    /// <summary>The user32 calls that bring windows forward and pass the activation message.</summary>
    internal static class Native
    {
        public static readonly IntPtr Broadcast = new IntPtr(0xFFFF);

        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        // Flashes the caption and the taskbar button until the window comes to the front
        // (FLASHW_ALL | FLASHW_TIMERNOFG).
        public static void Flash(IntPtr window)
        {
            FlashInfo info = new FlashInfo { hwnd = window, dwFlags = 3 | 12, uCount = uint.MaxValue };
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }

    /// <summary>
    /// Progress on the taskbar button through ITaskbarList3. State is a TBPFLAG value (0 none,
    /// 1 busy, 2 normal, 4 error) and value runs from 0 to 1. Where the COM object cannot be made,
    /// nothing is shown.
    /// </summary>
    internal sealed class TaskbarProgress
    {
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            // The order of the methods is the order of the COM vtable, so the unused ones stay.
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int state);
        }

        private readonly IntPtr handle;
        private readonly ITaskbarList3 list;

        public TaskbarProgress(IntPtr handle)
        {
            this.handle = handle;
            try
            {
                list = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                list.HrInit();
            }
            catch (Exception)
            {
                list = null;
            }
        }

        public void Set(int state, double value)
        {
            if (list == null) return;
            try
            {
                list.SetProgressState(handle, state);
                if (state == 2 || state == 4) list.SetProgressValue(handle, (ulong)(value * 1000), 1000);
            }
            catch (Exception) { }
        }
    }
}
