/*
 * Declares Win32 entry points for polling the message queue without blocking, and for reading the
 * high-resolution performance counter and its frequency. Dividing a difference between counter
 * readings by the frequency gives elapsed seconds.
 */
using System;
using System.Security;
using System.Drawing;
using System.Runtime.InteropServices;


namespace TheWormings
{
    public class NativeMethods
    {
        /// <summary>
        /// Sequential layout so the fields line up with the native MSG structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct Message
        {
            public IntPtr hWnd;
            public uint msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public System.Drawing.Point pt;
        }

        [SuppressUnmanagedCodeSecurity]
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern bool PeekMessage(out Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("kernel32")]
        public static extern bool QueryPerformanceFrequency(ref long PerformanceFrequency);
        [SuppressUnmanagedCodeSecurity]
        [DllImport("kernel32")]
        public static extern bool QueryPerformanceCounter(ref long PerformanceCount);
    }
}
