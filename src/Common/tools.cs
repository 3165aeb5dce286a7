using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace DordaVik.Common
{
    public static class tools
    {
        /// <summary>
        /// 以HIS浏览器窗口为所有者显示对话框
        /// </summary>
        public static DialogResult ShowAppDiaglog(Form form)
        {
            return form.ShowDialog(new WindowWrapper(WinApi.GetWindowsHandle("prBrowser")));
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        public static int ExtractFile(string zipFile, string destDir, out string errMsg)
        {
            errMsg = "";
            try
            {
                Directory.CreateDirectory(destDir);
                using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(destDir, entry.FullName);
                        if (entry.Name == "")
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                errMsg = "解压文件失败：" + ex.Message;
                return -1;
            }
        }
    }
}
