/*
 * Installs a system-wide low-level keyboard hook that checks the active delegate on every event.
 * While it returns true, each key event not marked as injected goes to onKey as virtual-key code,
 * scan code, extended flag and key-up flag, and is then swallowed locally. Injected events, all
 * events while inactive and negative nCode values pass to the next hook. The hook stays installed
 * until Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace RDP4me
{
    /// <summary>
    /// Low-level klávesnicový hook.
    /// Kým je aktívny, reálne stlačenia klávesov (aj systémové skratky) odovzdá ďalej
    /// a lokálne ich potlačí. Syntetizované udalosti (LLKHF_INJECTED) prepúšťa bez zmeny.
    /// </summary>
    sealed class KeyboardHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYUP = 0x0101, WM_SYSKEYUP = 0x0105;
        private const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10;

        private readonly Native.LowLevelKeyboardProc _proc;     // referencia, aby nebol GC-nutý
        private readonly Func<bool> _active;
        private readonly Action<int, int, bool, bool> _onKey;   // vkCode, scan, extended, up
        private IntPtr _hook;

        public KeyboardHook(Func<bool> active, Action<int, int, bool, bool> onKey)
        {
            _active = active;
            _onKey = onKey;
            _proc = Callback;
            // Thread id 0 makes the hook global. Low-level hook callbacks arrive through the
            // installing thread's message loop, so that thread has to keep pumping messages.
            _hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
        }

        private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must be passed on untouched under the hook contract.
            if (nCode >= 0)
            {
                try
                {
                    if (_active())
                    {
                        var k = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                        if ((k.flags & LLKHF_INJECTED) == 0)            // reálne (nie syntetizované) stlačenie
                        {
                            int m = wParam.ToInt32();
                            // Only WM_KEYUP and WM_SYSKEYUP count as releases; every other message
                            // is reported as a press.
                            bool up = m == WM_KEYUP || m == WM_SYSKEYUP;
                            _onKey((int)k.vkCode, (int)k.scanCode, (k.flags & LLKHF_EXTENDED) != 0, up);
                            return new IntPtr(1);                       // zjedz lokálne
                        }
                    }
                }
                catch { }
            }
            // Also reached after an exception in either delegate, so a failure leaves the key with
            // normal local processing.
            return Native.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            // Zeroing the handle makes repeated Dispose calls harmless.
            if (_hook != IntPtr.Zero) { Native.UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
        }
    }
}
