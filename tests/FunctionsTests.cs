using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Torvoza.Pos.Tests
{
    /// <summary>
    /// hHookKey 是静态的：测试都在这一个类中，且每个测试结束时钩子已卸载
    /// </summary>
    public class FunctionsTests
    {
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly BlockingCollection<string> calls = new BlockingCollection<string>();
        private Functions.HookProc recorder;

        private static void Press(Keys key)
        {
            keybd_event((byte)key, 0, 0, UIntPtr.Zero);
            keybd_event((byte)key, 0, 2, UIntPtr.Zero);
        }

        private void Record(int KeysCode, Functions.KeyMouseState state)
        {
            calls.Add(KeysCode + " " + state);
        }

        [Fact]
        public void CapturesF11OnTheGivenThreadAndPassesEveryKeyOn()
        {
            List<string> seen = new List<string>();
            int hook = 0;
            recorder = (nCode, wParam, lParam) =>
            {
                seen.Add(Marshal.ReadInt32(lParam) + " " + wParam);
                return Functions.CallNextHookEx(hook, nCode, wParam, lParam);
            };
            hook = Functions.SetWindowsHookEx(13, recorder, IntPtr.Zero, 0);
            Functions functions = new Functions();
            functions.StartEnd(Record, Functions.GetCurrentThreadId());
            Thread other = new Thread(() => Press(Keys.F11));
            other.Start();
            other.Join();
            Press(Keys.F11);
            Press(Keys.F10);

            List<string> got = new List<string>();
            while (got.Count < 3 && calls.TryTake(out string call, got.Count < 2 ? Timeout : TimeSpan.FromMilliseconds(500)))
                got.Add(call);
            functions.StartEnd(null, 0);
            Functions.UnhookWindowsHookEx(hook);

            Assert.Equal(new[] { "122 Down", "122 Up" }, got.OrderBy(c => c));
            Assert.Equal(new[] { "122 256", "122 257", "122 256", "122 257", "121 256", "121 257" }, seen);
        }

        [Fact]
        public void SecondCallRemovesTheHook()
        {
            Functions functions = new Functions();
            functions.StartEnd(Record, Functions.GetCurrentThreadId());
            functions.StartEnd(null, 0);

            Assert.Equal(0, Functions.hHookKey);
            Press(Keys.F11);
            Assert.False(calls.TryTake(out _, 500));
        }

        [Fact]
        public void FailureReportNamesTheEventThatFailed()
        {
            ManualResetEvent upPressed = new ManualResetEvent(false);
            Functions functions = new Functions();
            functions.StartEnd((KeysCode, state) =>
            {
                if (state == Functions.KeyMouseState.Down && upPressed.WaitOne(Timeout))
                    throw new InvalidOperationException("till failed");
            }, Functions.GetCurrentThreadId());
            Press(Keys.F11);
            upPressed.Set();
            functions.StartEnd(null, 0);

            Form box = null;
            for (DateTime end = DateTime.Now + Timeout; box == null && DateTime.Now < end; Thread.Sleep(50))
                box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => MessageText(f) != null);
            Assert.NotNull(box);
            box.Invoke(new Action(box.Close));

            Assert.StartsWith("捕获F11失败！状态为：Down！", MessageText(box));
            Assert.Contains("till failed", MessageText(box));
        }

        private static string MessageText(Form form)
        {
            return form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string;
        }
    }
}
