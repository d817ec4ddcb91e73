/*
 * Binds kernel32 calls to open a named event with chosen access rights and to close the handle it
 * returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MediaController.Classes
{
    public enum OpenEventFlags : uint
    {
        SYNCHRONIZE = 0x00100000,
        EVENT_MODIFY_STATE = 0x0002,
        STANDARD_RIGHTS_REQUIRED = 0x000F0000,
        EVENT_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x3,
    }

    public static class UnsafeNativeMethods
    {
        [DllImport("kernel32", EntryPoint = "OpenEvent")]
        public static extern IntPtr OpenEvent(OpenEventFlags flags, bool fInherit, string name);

        [DllImport("kernel32", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(IntPtr h);
    }
}
