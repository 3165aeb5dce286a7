/*
 * Declares user32 functions for walking and placing windows and builds window lookups on them. The
 * process-name lookups return a process's main window. The process-id lookups walk the top-level
 * windows for a visible, parentless one owned by that process and cache it in processWnd, checking
 * a cached handle again before reuse. FindAndSetTopComWindow and FindAndSetTopComWindowAll search
 * child or top-level windows for a card-reader window by title or class name, make the first match
 * topmost and foreground, and leave its handle and title in static fields that GetComWindowTitle
 * reads. These fields are shared by every call and reset at the start of each search.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace DordaVik.Common
{
	internal class WinApi
	{
		#region 枚举对话框，置焦点
		/// <summary>
		/// 枚举回调
		/// </summary>
		/// <param name="hWnd"></param>
		/// <param name="lParam"></param>
		/// <returns></returns>
		public delegate bool EnumThreadWindowsCallback(IntPtr hWnd, IntPtr lParam);

		/// <summary>
		/// 获取与指定窗口有特定关系的窗口
		/// </summary>
		/// <param name="hWnd"></param>
		/// <param name="uCmd"></param>
		/// <returns></returns>
		[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
		public static extern IntPtr GetWindow(HandleRef hWnd, int uCmd);

		/// <summary>
		/// 获取句柄是否显示
		/// </summary>
		/// <param name="hWnd"></param>
		/// <returns></returns>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern bool IsWindowVisible(HandleRef hWnd);

		/// <summary>
		/// 枚举所有顶层窗口
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="extraData"></param>
		/// <returns></returns>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool EnumWindows(EnumThreadWindowsCallback callback, IntPtr extraData);

		/// <summary>
		/// 检索与指定窗口关联的标识符。
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="processId"></param>
		/// <returns></returns>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern int GetWindowThreadProcessId(HandleRef handle, out int processId);

		#region 枚举桌面窗口 
		/// <summary>
		/// Returning true continues the enumeration and false stops it; lParam carries the process
		/// id that EnumWindowsProc looks for.
		/// </summary>
		public delegate bool WNDENUMPROC(IntPtr hwnd, uint lParam);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, uint lParam);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr GetParent(IntPtr hWnd);

		/// <summary>
		/// Returns the window's thread id; the owning process id comes back through lpdwProcessId.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);

		[DllImport("user32.dll")]
		public static extern bool IsWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

		[DllImport("user32.dll")]
		public static extern bool IsWindowEnabled(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);


		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Maps a process id to the window last found for it. Entries are only ever overwritten,
		/// and IsWindow checks each one before it is reused.
		/// </summary>
		private static Hashtable processWnd = new Hashtable();

		/// <summary>
		/// 根据进程名获取主窗口句柄
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static IntPtr GetWindowHandle(string name)
		{
			// GetProcessesByName takes the name without the .exe extension. The first matching
			// process wins, and its MainWindowHandle is Zero when it has no main window.
			Process[] promark = Process.GetProcessesByName(name);

			if (promark.Length > 0)
			{
				return promark[0].MainWindowHandle;
			}

			return System.IntPtr.Zero;
		}

		/// <summary>
		/// 根据进程名获取窗口句柄
		/// </summary>
		/// <param name="WindowName"></param>
		/// <returns></returns>
		public static IntPtr GetWindowsHandle(string WindowName)
		{
			// This is the same lookup as GetWindowHandle(string): the argument is a process name,
			// not a window title.
			IntPtr handle = IntPtr.Zero;
			Process[] processes = Process.GetProcessesByName(WindowName);
			if (processes.Length > 0)
			{
				handle = processes[0].MainWindowHandle;
			}
			return handle;
		}


		#endregion






		/// <summary>
		/// GetWindowText and GetClassName fill the StringBuilder up to nMaxCount characters,
		/// terminator included, and cut off longer text.
		/// </summary>
		[DllImport("user32.dll")]
		static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
		[DllImport("user32.dll")]
		static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);


        /// <summary>
        /// Both fields are reset at the start of each card-window search and set by its first
        /// match; the title stays empty when nothing matched.
        /// </summary>
        private static IntPtr _comWindowHandle = IntPtr.Zero;
        private static string _comWindowTitle = "";

        /// <summary>
        /// 判断窗口是否为可见的顶层窗口
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        private bool IsWindowExist(IntPtr handle)
		{
			// 排除已存在且不可见的隐藏窗口。
			return (GetWindow(new HandleRef(this, handle), 4/*GW_OWNER*/) == IntPtr.Zero) &&
				IsWindowVisible(new HandleRef(this, handle));
		}

		/// <summary>
		/// 获取窗口句柄
		/// </summary>
		/// <param name="processId"></param>
		/// <returns></returns>
		private IntPtr GetWindowHandle(int processId)
		{
			IntPtr windowHandle = IntPtr.Zero;

			EnumThreadWindowsCallback callback = (handle, extraParameter) =>
			{
				int id;
				GetWindowThreadProcessId(new HandleRef(this, handle), out id);
				// A match needs the process id and IsWindowExist, which means no owner (GW_OWNER
				// gives Zero) and a visible window. The callback never returns false, so every
				// top-level window is visited and a later match replaces an earlier one.
				if (id == processId && IsWindowExist(handle))
				{
					// 寻找最后的窗口
					windowHandle = handle;
					return true;
				}
				return true;
			};

			EnumWindows(callback, IntPtr.Zero);
			// Native code holds only a function pointer, so the delegate must stay reachable until
			// EnumWindows returns.
			GC.KeepAlive(callback);

			return windowHandle;
		}

		/// <summary>
		/// 获取当前窗口句柄
		/// </summary>
		/// <returns></returns>
		public static IntPtr GetCurrentWindowHandle()
		{
			IntPtr mWinHwnd=IntPtr.Zero;
			uint ProwinID = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
			// A cached handle is returned only while IsWindow still reports it valid; a destroyed
			// window falls through to a fresh enumeration.
			object oWinhwnd = processWnd[ProwinID];
			if (oWinhwnd != null)
			{
				mWinHwnd = (IntPtr)oWinhwnd;
				if (mWinHwnd != IntPtr.Zero && IsWindow(mWinHwnd))
				{
					return mWinHwnd;
				}
				mWinHwnd = IntPtr.Zero;
			}
			// EnumWindows returns false both on failure and when the callback stops it. The
			// callback clears the last error, so false with error 0 means a match was stored. If
			// no window matches, it returns true and the result is Zero.
			if (!EnumWindows(new WNDENUMPROC(EnumWindowsProc), ProwinID) && Marshal.GetLastWin32Error() == 0)
            {
				oWinhwnd = processWnd[ProwinID];
				if (oWinhwnd != null)
				{
					mWinHwnd = (IntPtr)oWinhwnd;
				}
			}


			return mWinHwnd;
		}

        /// <summary>
        /// 当前进程窗口句柄
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        private static bool EnumWindowsProc(IntPtr hwnd, uint lParam)
		{
			uint processId = 0u;
			// Only visible parentless windows are taken, so hidden helper windows are passed over.
			// The first one owned by the process ends the enumeration.
			if (GetParent(hwnd) == IntPtr.Zero && IsWindowVisible(new HandleRef(null, hwnd)))
			{
				GetWindowThreadProcessId(hwnd, ref processId);
				if (processId == lParam)
				{
					processWnd[processId] = hwnd;
					// Clearing the error lets the caller tell this stop apart from a failure of
					// EnumWindows.
					SetLastError(0u);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// 得到当前窗口句柄
		/// </summary>
		/// <param name="proid">进程id</param>
		/// <returns></returns>
		public static IntPtr GetCurrentWindowHandle(uint proid)
		{
			// This is the parameterless overload applied to a given process id, and it shares the
			// same cache.
			IntPtr mWinHwnd = IntPtr.Zero;
			uint ProwinID = proid;
			object oWinhwnd = processWnd[ProwinID];
			if (oWinhwnd != null)
			{
				mWinHwnd = (IntPtr)oWinhwnd;
				if (mWinHwnd != IntPtr.Zero && IsWindow(mWinHwnd))
				{
					return mWinHwnd;
				}
				mWinHwnd = IntPtr.Zero;
			}
			if (!EnumWindows(new WNDENUMPROC(EnumWindowsProc), ProwinID) && Marshal.GetLastWin32Error() == 0)
			{
				oWinhwnd = processWnd[ProwinID];
				if (oWinhwnd != null)
				{
					mWinHwnd = (IntPtr)oWinhwnd;
				}
			}


			return mWinHwnd;
		}
        #endregion

        /// <summary>
        /// 社会保障卡程序的置顶
        /// </summary>
        /// <param name="parentHwnd"></param>
        /// <returns></returns>
        public static IntPtr FindAndSetTopComWindow(IntPtr parentHwnd)
        {
            _comWindowHandle = IntPtr.Zero;
            _comWindowTitle = "";

            // EnumChildWindows also visits the children of children, so nested windows are
            // searched too.
            EnumChildWindows(parentHwnd, (hwnd, lParam) =>
            {
                var sb = new StringBuilder(512);
                GetWindowText(hwnd, sb, 512);
                string text = sb.ToString().Trim();

                // Hidden windows are skipped before either match is tried.
                if (!IsWindowVisible(new HandleRef(null, hwnd)))
                    return true;


                // The title match is tried before the class name, and the first visible match ends
                // the search.
                if (text.Contains("社会保障卡") || text.Contains("统一鉴权") || text.Contains("电子社保卡"))
                {
                    // SetWindowPos with HWND_TOPMOST and flags that keep position and size while
                    // showing the window raises it above all non-topmost windows, and
                    // SetForegroundWindow then gives it focus.
                    _comWindowHandle = hwnd;
                    _comWindowTitle = text;
                    // 将窗口置前并设置为最顶层
                    SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0040); // HWND_TOPMOST
                    SetForegroundWindow(hwnd);
                    return false;
                }

                StringBuilder sbc = new StringBuilder(256);
                GetClassName(hwnd, sbc, 256);
                var cnames = new string[]
                {
                    "YHCardReader", "YHCard", "CardReader", "ReadCard", "#32770"  // #32770为MFC对话框
                };
                foreach (var s in cnames)
                {
                    // The class matches if it contains any listed name, "YH" or "Card". Because
                    // "#32770" is listed, any standard dialog among the children matches too, and
                    // a class "SmartCardWnd" matches through "Card".
                    if (sbc.ToString().Contains(s) || sbc.ToString().Contains("YH") || sbc.ToString().Contains("Card"))
                    {
                        _comWindowHandle = hwnd;
                        _comWindowTitle = text;
                        SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0040);
                        SetForegroundWindow(hwnd);
                        return false;
                    }
                }
                return true;
            }, IntPtr.Zero);

            // This is Zero when no visible window matched.
            return _comWindowHandle;
            
        }
        /// <summary>
        /// 枚举所有窗口并查找并置顶社会保障卡相关窗口
        /// </summary>
        /// <param name="parentHwnd"></param>
        /// <returns></returns>
        public static IntPtr FindAndSetTopComWindowAll(IntPtr parentHwnd)
        {
            _comWindowHandle = IntPtr.Zero;
            _comWindowTitle = "";

            // Only top-level windows are visited here, and the class test is narrower than in the
            // child search: it needs a listed name or "YH". So "SmartCardWnd" no longer matches,
            // and neither does a plain dialog class.
            WinApi.EnumWindows((hwnd, lParam) =>
            {
                var sb = new StringBuilder(512);
                GetWindowText(hwnd, sb, 512);
                string text = sb.ToString().Trim();
 
                
                if (!IsWindowVisible(new HandleRef(null, hwnd)))
                    return true;


                if ( text.Contains("社会保障卡") || text.Contains("统一鉴权")|| text.Contains("电子社保卡"))
                {
                    _comWindowHandle = hwnd;
                    _comWindowTitle = text;
                    // 将窗口置前并设置为最顶层
                    SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0040); // HWND_TOPMOST
                    SetForegroundWindow(hwnd);
                    return false;
                }

                StringBuilder sbc = new StringBuilder(256);
                GetClassName(hwnd, sbc, 256);
                var cnames = new string[]
                {
                    "YHCardReader", "YHCard", "CardReader", "ReadCard"
                };
                foreach (var s in cnames)
                {
                    if (sbc.ToString().Contains(s) || sbc.ToString().Contains("YH") )
                    {
                        _comWindowHandle = hwnd;
                        _comWindowTitle = text;
                        SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0040);
                        SetForegroundWindow(hwnd);
                        return false;
                    }
                }
                return true;
            }, IntPtr.Zero);

            return _comWindowHandle;

        }

        /// <summary>
        /// 获取当前社会保障卡窗口信息
        /// </summary>
        /// <returns></returns>
        public static string GetComWindowTitle()
        {
            // Title of the window found by the last search. It can be empty for a class match with
            // no title, and it is empty when nothing has matched.
            return _comWindowTitle;
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool EnumChildWindows(IntPtr hWndParent, WNDENUMPROC lpEnumFunc, IntPtr lParam);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern void SetLastError(uint dwErrCode);
    }
}
