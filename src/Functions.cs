using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.Drawing.Imaging;
using System.Threading;

namespace Torvoza.Pos
{
    /// <summary>
    /// 系统函数类（Window）【键盘钩子】
    /// </summary>
    public class Functions
    {
        /// <summary>
        /// 键盘钩子返回值
        /// </summary>
        public static int hHookKey = 0;

        public enum KeyMouseState
        {
            Down,
            Up,
            Double,
            none,
        }

        private class CustomerHandle
        {
            public Function function;
            public int KeysCode;
            public KeyMouseState state;
        }

        /// <summary>
        /// 线程
        /// </summary>
        private Thread t;

        public delegate void Function(int KeysCode, KeyMouseState state);
        //封装了结构体，对应于键盘消息
        [StructLayout(LayoutKind.Sequential)]
        public class KeyBoardHookStruct
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public int dwExtraInfo;
        }
        private CustomerHandle customerhandle;

        public delegate int HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// 键盘钩子
        /// </summary>
        private static HookProc KeyboardHookProcedure;

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, uint wParam, uint lParam);
        [DllImport("user32.dll")]
        public static extern int SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(int idHook);
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowThreadProcessId(IntPtr handle, out int ID);
        [DllImport("Kernel32.dll")]
        public static extern int GetCurrentThreadId();
        [DllImport("User32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int CallNextHookEx(int hookhandle, int code, IntPtr wparam, IntPtr lParam);

        /// <summary>
        /// Toggles: the first call installs the hook, the next call removes it.
        /// </summary>
        public void StartEnd(Function f, int ThreadID)
        {
            // 安装键盘钩子
            if (hHookKey == 0)
            {
                // Kept in a static field so the delegate handed to native code is not
                // garbage-collected while the hook is installed; a local delegate could be
                // collected and the callback would then fail.
                KeyboardHookProcedure = new HookProc((nCode, wParam, lParam) =>
                {
                    KeyBoardHookStruct HookStruct = (KeyBoardHookStruct)Marshal.PtrToStructure(lParam, typeof(KeyBoardHookStruct));
                    // 256 and 257 are WM_KEYDOWN and WM_KEYUP; only F11 presses on the thread
                    // given as ThreadID reach the handler, everything else passes straight
                    // through.
                    if (nCode >= 0 && (wParam == (IntPtr)256 || wParam == (IntPtr)257) && ThreadID == GetWindowThreadProcessId(GetForegroundWindow(), out _) && HookStruct.vkCode == (int)Keys.F11)
                    {
                        customerhandle = new CustomerHandle { function = f, KeysCode = HookStruct.vkCode, state = wParam == (IntPtr)256 ? KeyMouseState.Down : KeyMouseState.Up };
                        // The handler runs on its own thread so the hook callback returns quickly
                        // and does not stall keyboard input system-wide.
                        t = new Thread(KeyMouseThread);
                        t.IsBackground = true;
                        t.ApartmentState = ApartmentState.STA;
                        t.Start(customerhandle);
                    }
                    // Always forward to the next hook, including for F11, so the key still reaches
                    // other hooks and the focused window.
                    return CallNextHookEx(hHookKey, nCode, wParam, lParam);
                });
                // 13 is WH_KEYBOARD_LL; thread id 0 makes the hook global, so it filters by thread
                // itself.
                hHookKey = SetWindowsHookEx(13, KeyboardHookProcedure, IntPtr.Zero, 0);
            }
            //已安装钩子时，卸载钩子
            else
            {
                UnhookWindowsHookEx(hHookKey);
                hHookKey = 0;
            }
        }

        private void KeyMouseThread(object obj)
        {
            CustomerHandle handle = (CustomerHandle)obj;
            try
            {
                handle.function.Invoke(handle.KeysCode, handle.state);
            }
            catch (Exception e)
            {
                MessageBox.Show("捕获" + ((Keys)handle.KeysCode).ToString() + "失败！状态为：" + handle.state.ToString() + "！错误信息为：" + e.ToString());
            }
        }
        
    }
}
