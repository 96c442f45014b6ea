using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// A system-wide hot key registered for the UI thread (RegisterHotKey with no window, so it
    /// outlives the window it is given); WM_HOTKEY is posted to the thread's queue and heard
    /// through ComponentDispatcher.ThreadFilterMessage, and HotKeyPressed is raised when the key
    /// combination is pressed. Create and Dispose it on the UI thread; Dispose unregisters it.
    /// </summary>
    public class HotKey : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private static int _nextId = 0x9000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly int _id;
        private bool _disposed;

        public event Action<HotKey> HotKeyPressed;

        public HotKey(ModifierKeys modifiers, Key key, Window window)
        {
            _id = _nextId++;
            if (!RegisterHotKey(IntPtr.Zero, _id, (uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            ComponentDispatcher.ThreadFilterMessage += ThreadFilterMessage;
        }

        private void ThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            if (!handled && msg.message == WM_HOTKEY && msg.wParam.ToInt32() == _id)
            {
                if (HotKeyPressed != null)
                    HotKeyPressed(this);
                handled = true;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            UnregisterHotKey(IntPtr.Zero, _id);
            ComponentDispatcher.ThreadFilterMessage -= ThreadFilterMessage;
        }
    }
}
