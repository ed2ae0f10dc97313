/*
 * Writes status lines both to a console and to the log. On first use it attaches to the parent
 * process's console unless output is already redirected, then rewraps standard output and error as
 * auto-flushing UTF-8 writers without a byte order mark. Console failures are swallowed, so
 * Log.Write always runs.
 */
using System;
using System.IO;
using System.Text;

namespace SilentPresenter
{
    internal static class ConsoleHost
    {
        private static bool _initialized;

        /// 부모 콘솔에 붙이고 표준 출력·오류를 UTF-8 로 연결한다.
        private static void EnsureConsole()
        {
            if (_initialized) { return; }
            // Set before the attempt, so a failed setup is never retried.
            _initialized = true;
            try
            {
                bool redirected = false;
                try { redirected = Console.IsOutputRedirected; } catch { }
                if (!redirected)
                {
                    Native.AttachConsole(-1);
                }
                Stream stdout = Console.OpenStandardOutput();
                if (stdout != null)
                {
                    Console.SetOut(new StreamWriter(stdout, new UTF8Encoding(false)) { AutoFlush = true });
                }
                Stream stderr = Console.OpenStandardError();
                if (stderr != null)
                {
                    Console.SetError(new StreamWriter(stderr, new UTF8Encoding(false)) { AutoFlush = true });
                }
            }
            catch { }
        }

        public static void WriteLine(string text)
        {
            EnsureConsole();
            try { Console.WriteLine(text); } catch { }
            Log.Write(text);
        }
    }
}
