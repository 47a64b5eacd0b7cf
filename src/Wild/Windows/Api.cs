/*
 * Declares P/Invoke bindings for Kernel32 library loading and User32 message boxes, each in ANSI
 * and UTF-16 forms, plus two message box style flags. SetLastError lets callers read the failure
 * code through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Wild.Windows
{
  public class Api
  {
    /// <summary>
    /// Returns the module handle, or zero on failure.
    /// </summary>
    [DllImport("Kernel32", SetLastError = true)]
    public static extern UIntPtr LoadLibraryA(
      [MarshalAs(UnmanagedType.LPStr)] string libFileName);
      
    [DllImport("Kernel32", SetLastError = true)]
    public static extern UIntPtr LoadLibraryW(
      [MarshalAs(UnmanagedType.LPWStr)] string libFileName);
      
    [DllImport("User32", SetLastError = true)]
    public static extern int MessageBoxA(
      UIntPtr hWnd,
      [MarshalAs(UnmanagedType.LPStr)] string text,
      [MarshalAs(UnmanagedType.LPStr)] string caption,
      uint type);

    [DllImport("User32", SetLastError = true)]
    public static extern int MessageBoxW(
      UIntPtr hWnd,
      [MarshalAs(UnmanagedType.LPWStr)] string text,
      [MarshalAs(UnmanagedType.LPWStr)] string caption,
      uint type);
      
    /// <summary>
    /// Style flags combine with bitwise OR in the type argument.
    /// </summary>
    public const uint MB_ICONERROR     = 0x00000010;

    public const uint MB_TASKMODAL     = 0x00002000;
  }
}
