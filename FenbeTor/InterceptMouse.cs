using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FenbeTor
{
    /// <summary>
    /// Global low-level mouse hook: reports horizontal wheel (tilt) with the cursor position in screen pixels.
    /// </summary>
    public static class InterceptMouse
    {
        public delegate void OnMouseTiltDelegate(int tilt, int x, int y);
        public static OnMouseTiltDelegate SendOnMouseTilt;

        private const int WH_MOUSE_LL = 14;
        private const int WM_MOUSEHWHEEL = 0x020E;

        private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// The delegate is kept in a static field so the garbage collector cannot free it while
        /// native code still holds the callback pointer.
        /// </summary>
        private static LowLevelMouseProc _proc = HookCallback;
        private static IntPtr _hookID = IntPtr.Zero;

        public static void EnableHook()
        {
            // A second call does nothing, so at most one hook is installed.
            if (_hookID != IntPtr.Zero)
                return;
            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                // Thread id 0 makes the hook global. Windows calls a low-level hook on the
                // installing thread, which must run a message loop.
                _hookID = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(curModule.ModuleName), 0);
            }
        }

        public static void DisableHook()
        {
            if (_hookID == IntPtr.Zero)
                return;
            UnhookWindowsHookEx(_hookID);
            _hookID = IntPtr.Zero;
        }

        private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes must be passed on untouched.
            if (nCode >= 0 && (int)wParam == WM_MOUSEHWHEEL)
            {
                MSLLHOOKSTRUCT hookStruct = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                // The high word of mouseData is the signed wheel delta. The short cast keeps its
                // sign, e.g. 0xFF880000 gives -120 and 0x00780000 gives 120.
                int tilt = (short)((hookStruct.mouseData >> 16) & 0xffff);
                if (SendOnMouseTilt != null)
                    SendOnMouseTilt(tilt, hookStruct.pt.x, hookStruct.pt.y);
            }
            // Always chained, so other hooks and applications still receive the event.
            return CallNextHookEx(_hookID, nCode, wParam, lParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Field order and sizes must match the native MSLLHOOKSTRUCT for PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
    }
}
