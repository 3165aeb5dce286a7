using System;
using System.Windows.Forms;

namespace DordaVik.Common
{
    /// <summary>
    /// 把窗口句柄包装为对话框的所有者
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        private IntPtr hwnd;

        public WindowWrapper(IntPtr handle)
        {
            hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return hwnd; }
        }
    }
}
