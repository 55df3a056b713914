using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Torvoza.Pos
{
    /// <summary>
    /// 示例：捕获本线程的 F11，命令行中的按键经 keybd_event 按下并松开
    /// </summary>
    public class Program
    {
        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        public static void Main(string[] args)
        {
            Functions functions = new Functions();
            functions.StartEnd((KeysCode, state) => Console.WriteLine((Keys)KeysCode + " " + state), Functions.GetCurrentThreadId());
            foreach (string name in args)
            {
                byte key = (byte)(Keys)Enum.Parse(typeof(Keys), name);
                // 2 is KEYEVENTF_KEYUP
                keybd_event(key, 0, 0, UIntPtr.Zero);
                Thread.Sleep(200);
                keybd_event(key, 0, 2, UIntPtr.Zero);
                Thread.Sleep(200);
            }
            // 再次调用，卸载钩子
            functions.StartEnd(null, 0);
        }
    }
}
