/*
 * Wraps the Windows API calls the program needs, mostly around user sessions and what they show.
 * It lists interactive sessions and their users, reads a process image path, and posts a
 * self-closing message box into a session. It also checks the input desktop and idle time,
 * collects visible titled windows of a session, sends Ctrl+W, and starts a process inside another
 * session. Each wrapper opens its handle or buffer and frees it in a finally block. Failures
 * mostly become neutral values (empty list, null, false, 0), except in StartInSession, which
 * throws Win32Exception with the last error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Binarnik {
    static class Native {
        /// <summary>
        /// Values of the WTS info-class and connect-state enumerations; WTSActive is compared with
        /// both the session State field and the connect-state query.
        /// </summary>
        const int WTSActive = 0, WTSUserName = 5, WTSConnectState = 8;
        public const int WM_CLOSE = 0x0010;

        /// <summary>
        /// GetSystemMetrics(SM_CLEANBOOT) returns nonzero when Windows started in safe mode.
        /// </summary>
        public static bool SafeMode { get { return GetSystemMetrics(SM_CLEANBOOT) != 0; } }

        // ————————————————————————— Сессии пользователей —————————————————————————
        [StructLayout(LayoutKind.Sequential)]
        struct WTS_SESSION_INFO { public int SessionId; public IntPtr WinStationName; public int State; }

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions", SetLastError = true)]
        static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformation", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        static extern void WTSFreeMemory(IntPtr memory);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSSendMessage", SetLastError = true)]
        static extern bool WTSSendMessage(IntPtr server, int sessionId, string title, int titleLen, string message, int messageLen, int style, int timeout, out int response, bool wait);
        [DllImport("wtsapi32.dll", EntryPoint = "WTSLogoffSession", SetLastError = true)]
        public static extern bool WTSLogoffSession(IntPtr server, int sessionId, bool wait);
        [DllImport("kernel32.dll", EntryPoint = "ProcessIdToSessionId")]
        static extern bool ProcessIdToSessionId(int pid, out int sessionId);

        public static List<int> ActiveSessions() {
            List<int> r = new List<int>();
            IntPtr buf;
            int count;
            // The version argument must be 1. On failure an empty list is returned and there is no
            // buffer to free.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out buf, out count)) return r;
            try {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++) {
                    // The buffer is a packed array of count structs, so element i is read at base
                    // + i * size.
                    WTS_SESSION_INFO s = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(WTS_SESSION_INFO));
                    // Session 0 hosts services and has no user desktop. Only sessions in the
                    // active state are returned, so disconnected ones are skipped.
                    if (s.SessionId != 0 && s.State == WTSActive) r.Add(s.SessionId);
                }
            } finally { WTSFreeMemory(buf); }
            return r;
        }

        /// <summary>
        /// Returns the account name, or null if the query fails.
        /// </summary>
        public static string SessionUser(int sessionId) {
            IntPtr buf;
            int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out buf, out bytes)) return null;
            try { return Marshal.PtrToStringUni(buf); } finally { WTSFreeMemory(buf); }
        }

        public static bool SessionActive(int sessionId) {
            IntPtr buf;
            int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSConnectState, out buf, out bytes)) return false;
            // For WTSConnectState the buffer holds a single 32-bit state value.
            try { return Marshal.ReadInt32(buf) == WTSActive; } finally { WTSFreeMemory(buf); }
        }

        // ————————————————————————— Процессы и окна —————————————————————————
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        public static string ImagePath(int pid) {
            // Limited query access is enough for QueryFullProcessImageName; null means the process
            // could not be opened or queried.
            IntPtr h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                StringBuilder sb = new StringBuilder(1024);
                // size goes in as the buffer capacity in characters and comes back as the path
                // length.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            } finally { CloseHandle(h); }
        }

        // окно поверх всех, само закрывается через 60 секунд (MB_ICONINFORMATION | MB_SETFOREGROUND | MB_TOPMOST)
        public static void ShowMessage(int sessionId, string text) {
            // Title and message lengths are passed in bytes, two per UTF-16 character. wait is
            // false, so the call returns at once without the user's answer.
            int response;
            WTSSendMessage(IntPtr.Zero, sessionId, "Ограничение времени", "Ограничение времени".Length * 2,
                text, text.Length * 2, 0x00000040 | 0x00010000 | 0x00040000, 60, out response, false);
        }

        // ————————————————————————— Рабочий стол и бездействие —————————————————————————
        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int index);
        const int SM_CLEANBOOT = 67;
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr OpenInputDesktop(int flags, bool inherit, int access);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int length, out int needed);
        [DllImport("user32.dll")]
        static extern bool CloseDesktop(IntPtr desktop);

        public static bool InputDesktopIsDefault() {
            // Opens whichever desktop currently receives input; failure to open it counts as not
            // Default.
            IntPtr d = OpenInputDesktop(0, false, 1 /*DESKTOP_READOBJECTS*/);
            if (d == IntPtr.Zero) return false;
            try {
                StringBuilder sb = new StringBuilder(256);
                int needed;
                // The length argument is in bytes, twice the character capacity.
                if (!GetUserObjectInformation(d, 2 /*UOI_NAME*/, sb, sb.Capacity * 2, out needed)) return false;
                // Only the normal user desktop is named Default. The secure desktop used for the
                // lock screen, logon or elevation prompts has another name, so this returns false
                // there.
                return sb.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
            } finally { CloseDesktop(d); }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO { public int cbSize; public uint dwTime; }
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        public static double IdleSeconds() {
            LASTINPUTINFO li = new LASTINPUTINFO();
            li.cbSize = Marshal.SizeOf(typeof(LASTINPUTINFO));
            // If the call fails the user is treated as active, 0 seconds idle.
            if (!GetLastInputInfo(ref li)) return 0;
            // Both counters are milliseconds since boot and wrap around. Subtracting as int and
            // casting to uint keeps the difference right across the wrap: TickCount 5000 and
            // dwTime 2000 give 3.0 seconds.
            return (uint)(Environment.TickCount - (int)li.dwTime) / 1000.0;
        }

        // ————————————————————————— Вкладка и окна браузера —————————————————————————
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        static extern void keybd_event(byte vk, byte scan, int flags, IntPtr extra);
        const int VK_CONTROL = 0x11, VK_W = 0x57;

        public struct Win { public IntPtr Handle; public string Title; }
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);

        public static string WindowTitle(IntPtr hwnd) {
            if (hwnd == IntPtr.Zero) return "";
            StringBuilder sb = new StringBuilder(512);
            // Titles longer than the 512-character buffer are cut, and a window without text gives
            // an empty string.
            GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        // видимые окна сессии: окно с YouTube считается, даже если ребёнок в это время печатает в другом
        public static List<Win> VisibleWindows(int session) {
            List<Win> list = new List<Win>();
            // The anonymous callback stays referenced for the whole synchronous EnumWindows call;
            // returning true moves on to the next top-level window.
            EnumWindows(delegate(IntPtr hwnd, IntPtr p) {
                // Hidden and minimized windows are skipped, so a minimized browser window does not
                // count.
                if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
                int pid, sid;
                GetWindowThreadProcessId(hwnd, out pid);
                // Windows of other sessions, or whose session cannot be read, are dropped, so each
                // user's windows count only in their own session.
                if (!ProcessIdToSessionId(pid, out sid) || sid != session) return true;
                string t = WindowTitle(hwnd);
                // Untitled windows are left out because rules match on title words.
                if (t.Length > 0) list.Add(new Win { Handle = hwnd, Title = t });
                return true;
            }, IntPtr.Zero);
            return list;
        }

        // ctrl+w в активном окне — закрывает вкладку браузера
        public static void CloseTab() {
            // Ctrl must go down before W and come up after it so the target sees Ctrl+W; flag 2
            // marks a key release. The keys go to the focused window on the desktop this process
            // runs on, so the call acts on that session only.
            keybd_event(VK_CONTROL, 0, 0, IntPtr.Zero);
            keybd_event(VK_W, 0, 0, IntPtr.Zero);
            keybd_event(VK_W, 0, 2 /*KEYUP*/, IntPtr.Zero);
            keybd_event(VK_CONTROL, 0, 2, IntPtr.Zero);
        }

        // ————————————————————————— Запуск в сессии ребёнка (из службы) —————————————————————————
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO {
            public int cb; public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DuplicateTokenEx(IntPtr token, int access, IntPtr attrs, int impersonation, int type, out IntPtr newToken);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetTokenInformation(IntPtr token, int infoClass, ref int info, int length);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder cmd, IntPtr pa, IntPtr ta,
            bool inherit, int flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        // Копия токена службы переносится в сессию ребёнка; процесс запускается на рабочем столе "winsta0\default".
        public static int StartInSession(int sessionId, string cmdLine) {
            IntPtr self, token;
            // The service's own token is opened with full access so it can be duplicated and its
            // session changed.
            if (!OpenProcessToken(GetCurrentProcess(), 0xF01FF /*TOKEN_ALL_ACCESS*/, out self)) throw new Win32Exception();
            try {
                // TokenPrimary makes a token CreateProcessAsUser accepts; the original handle is
                // closed whether or not duplication succeeds.
                if (!DuplicateTokenEx(self, 0x02000000 /*MAXIMUM_ALLOWED*/, IntPtr.Zero,
                    2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out token)) throw new Win32Exception();
            } finally { CloseHandle(self); }
            try {
                int s = sessionId;
                // Info class 12 moves the copy into the target session. The new process keeps the
                // service's account and rights but runs in the user's session.
                if (!SetTokenInformation(token, 12 /*TokenSessionId*/, ref s, 4)) throw new Win32Exception();
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Names the interactive window station and its default desktop as the place for
                // the new process.
                si.lpDesktop = "winsta0\\default";
                PROCESS_INFORMATION pi;
                // No environment block is passed and no console window is created; the call does
                // not wait for the process.
                if (!CreateProcessAsUser(token, null, new StringBuilder(cmdLine), IntPtr.Zero, IntPtr.Zero,
                    false, 0x08000000 /*CREATE_NO_WINDOW*/, IntPtr.Zero, null, ref si, out pi)) throw new Win32Exception();
                // Only the PID is returned, so both handles from PROCESS_INFORMATION are closed at
                // once; the token handle is closed in finally.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return pi.dwProcessId;
            } finally { CloseHandle(token); }
        }
    }
}
