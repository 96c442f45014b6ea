using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A system-wide hot key registered for a window (RegisterHotKey); HotKeyPressed is raised
    /// when the key combination is pressed. Dispose unregisters it.
    /// </summary>
    public class HotKey : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private static int _nextId = 0x9000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly HwndSource _source;
        private readonly int _id;
        private bool _disposed;

        public event Action<HotKey> HotKeyPressed;

        public HotKey(ModifierKeys modifiers, Key key, Window window)
        {
            _id = _nextId++;
            _source = (HwndSource)PresentationSource.FromVisual(window);
            if (_source == null)
                throw new InvalidOperationException("The window has no handle yet.");
            _source.AddHook(WndProc);
            if (!RegisterHotKey(_source.Handle, _id, (uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                _source.RemoveHook(WndProc);
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == _id)
            {
                if (HotKeyPressed != null)
                    HotKeyPressed(this);
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            UnregisterHotKey(_source.Handle, _id);
            _source.RemoveHook(WndProc);
        }
    }
}
