/*
 * Announces a paid license to other windows by registering a window message named from the
 * assembly's major-version metadata and posting it to all top-level windows. Any process that
 * builds the same name gets the same message id, so a receiver can call MessageId with its own
 * assembly to learn which message to watch for.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelvaVel.License;

internal static class LicenseBroadcast
{
  private const uint HWND_BROADCAST = 0xffff;

  [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern uint RegisterWindowMessage(string lpString);

  [DllImport("user32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool PostMessage(IntPtr hWnd, uint msg,
                                         IntPtr wParam, IntPtr lParam);

  internal static uint MessageId(Assembly assembly)
  {
    string versionMajor = SelvaVelLicenseInfo.ReadVersionMajor(assembly);
    // Without the metadata no name can be built, and BroadcastMessage would throw on empty input;
    // 0 tells callers there is no message.
    if (string.IsNullOrEmpty(versionMajor)) return 0;
    return RegisterWindowMessage(
        SelvaVelLicenseInfo.BroadcastMessage(versionMajor));
  }

  internal static void PostPaid(Assembly assembly)
  {
    uint message = MessageId(assembly);
    if (message == 0) return;
    PostMessage(new IntPtr((int)HWND_BROADCAST), message,
                IntPtr.Zero, IntPtr.Zero);
  }
}
