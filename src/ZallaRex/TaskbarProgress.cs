/*
 * Shows a progress bar on a window's taskbar button through the Windows shell's ITaskbarList3 COM
 * interface. The first call to SetState or SetValue creates and initializes the TaskbarList COM
 * object, which is kept in a static field and reused by later calls. Each call takes the handle
 * (HWND) of the window whose button it changes.
 */
using System;
using System.Runtime.InteropServices;

namespace ZallaRex
{
    /// <summary>
    /// The progress shown on the taskbar button of a window, through the shell's ITaskbarList3.
    /// </summary>
    public static class TaskbarProgress
    {
        // TBPFLAG values
        public enum State
        {
            NoProgress = 0,
            Indeterminate = 0x1,
            Normal = 0x2,
        }

        /// <summary>
        /// With InterfaceIsIUnknown, methods map to vtable slots in declaration order, so the
        /// unused ITaskbarList and ITaskbarList2 members must stay in this order ahead of the
        /// progress members.
        /// </summary>
        [ComImport]
        [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            // ITaskbarList
            [PreserveSig] int HrInit();
            [PreserveSig] int AddTab(IntPtr hwnd);
            [PreserveSig] int DeleteTab(IntPtr hwnd);
            [PreserveSig] int ActivateTab(IntPtr hwnd);
            [PreserveSig] int SetActiveAlt(IntPtr hwnd);
            // ITaskbarList2
            [PreserveSig] int MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
            // ITaskbarList3 (only the progress members are used)
            [PreserveSig] int SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
            [PreserveSig] int SetProgressState(IntPtr hwnd, State tbpFlags);
        }

        // CLSID_TaskbarList
        [ComImport]
        [Guid("56fdf344-fd6d-11d0-958a-006097c9a090")]
        [ClassInterface(ClassInterfaceType.None)]
        private class TaskbarList
        {
        }

        private static ITaskbarList3 taskbarList;

        private static ITaskbarList3 Instance
        {
            get
            {
                if (taskbarList == null)
                {
                    taskbarList = (ITaskbarList3)new TaskbarList();
                    // HrInit must run once before any other method of the object is called.
                    taskbarList.HrInit();
                }
                return taskbarList;
            }
        }

        public static void SetState(IntPtr handle, State state)
        {
            Instance.SetProgressState(handle, state);
        }

        public static void SetValue(IntPtr handle, int value, int max)
        {
            // The bar shows value as a share of max; for example, 3 and 10 give 30 percent.
            Instance.SetProgressValue(handle, (ulong)value, (ulong)max);
        }
    }
}
