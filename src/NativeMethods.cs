/*
 * Declares the Win32 PeekMessage call and the message structure it fills.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using System.Drawing;

namespace SoundJet {
    /// <summary>
    /// Native Win32 methods.
    /// </summary>
    internal class NativeMethods {
        /// <summary>
        /// Native window message structure.
        /// </summary>
        public struct Message {
            /// <summary>
            /// Fields follow the native MSG layout in order; reordering them would misread the data
            /// the call writes.
            /// </summary>
            public IntPtr hWnd;
            public IntPtr msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public Point p;
        }

        /// <summary>
        /// CharSet.Auto picks the Unicode or ANSI export for the platform.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        public static extern bool PeekMessage(out NativeMethods.Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);

    }
}
