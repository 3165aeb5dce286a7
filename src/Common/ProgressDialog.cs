/*
 * Builds in code a fixed-size, topmost, modeless dialog with a progress bar, a status label and a
 * cancel button. Its setters and update methods can be called from any thread, because they
 * marshal to the form's thread through Invoke. SetProgress stores the maximum that UpdateProgress
 * later shows in the label and compares against, so it should run first. The cancel button asks
 * the attached BackgroundWorker, if there is one, to cancel and then closes the form at once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DordaVik.Common
{
    public class ProgressDialog : Form
    {
        private ProgressBar progressBar1;
        private Label labelStatus;
        private Button cancelButton;
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// This is zero until SetProgress runs, so an earlier UpdateProgress labels the count over
        /// 0.
        /// </summary>
        private int maximum;

        /// <summary>
        /// Without a worker, the cancel button only closes the form.
        /// </summary>
        public ProgressDialog()
        {
            Init();
        }
        public ProgressDialog(BackgroundWorker backgroundWorker)
        {
            Init();
            _backgroundWorker = backgroundWorker;

        }

        void Init()
        {
            // 设置应用程序的样式为可视化样式（可选）
            Application.EnableVisualStyles();

            // 创建并设置窗体的属性
            this.Text = "正在查询...";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; // 设置为固定对话框
            MaximizeBox = false; // 不允许最大化
            MinimizeBox = false; // 不允许最小化
            ShowInTaskbar = false; // 不在任务栏显示
            TopMost = true;
            CenterToScreen();
            // 创建并设置进度条
            progressBar1 = new ProgressBar
            {
                Location = new Point(12, 12),
                Size = new Size(260, 23)
            };
            // 设置进度条的属性
            progressBar1.Style = ProgressBarStyle.Continuous;
            this.Controls.Add(progressBar1); // 将进度条添加到窗体上
            labelStatus = new Label
            {
                Location = new Point(12, 41),
                Size = new Size(260, 23)
            };
            this.Controls.Add(labelStatus);
            // 创建并设置取消按钮
            cancelButton = new Button
            {
                Text = "取消",
                Location = new Point(197, 60),
                Size = new Size(75, 23)
            };
            // 添加按钮点击事件
            cancelButton.Click += CancelButton_Click;
            // 将按钮添加到窗体上
            this.Controls.Add(cancelButton);
            // 窗体大小改变时重绘
            this.SetStyle(ControlStyles.ResizeRedraw, true);

            // 设置窗体的初始大小
            ClientSize = new Size(284, 100);
        }

        // 属性来设置进度条的值
        public int ProgressValue
        {
            set
            {

                // ProgressBar.Value throws ArgumentOutOfRangeException for a value outside Minimum
                // to Maximum, both here and in UpdateProgress.
                if (this.InvokeRequired)
                    this.Invoke(new Action(() => progressBar1.Value = value));
                else
                    progressBar1.Value = value;
            }
        }

        public void UpdateProgress(int progress)
        {
            // This always goes through Invoke, even on the UI thread, so it throws if the form's
            // handle has not been created yet or the form has been disposed.
            this.Invoke(new MethodInvoker(() =>
            {
                progressBar1.Value = progress;
                labelStatus.Text = $"已完成 {progress}/{maximum}";
                // Only an exact match triggers the repaint: with a maximum of 200, a run whose
                // last report is 199 never refreshes here.
                if (progress == maximum)
                {
                    // 刷新进度条和标签以确保它们正确显示
                    progressBar1.Refresh();
                    labelStatus.Refresh();
                }
            }));
        }

        /// <summary>
        /// DataLoader calls it from the worker thread, so the control is set through Invoke
        /// once the handle exists.
        /// </summary>
        public void SetProgress(int max)
        {
            // The field is set before the Invoke because the marshalled lambda reads it.
            maximum = max;
            if (this.InvokeRequired)
                this.Invoke(new Action(() => progressBar1.Maximum = maximum));
            else
                progressBar1.Maximum = maximum;
        }

        // 属性来设置状态信息
        public string StatusText
        {
            set
            {

                if (this.InvokeRequired)
                    this.Invoke(new Action(() => labelStatus.Text = value));
                else
                    labelStatus.Text = value;
            }
        }

        // 异步显示窗体
        public void ShowAsync()
        {
            // Show is modeless and returns at once; it is called on the UI thread that owns the form.
            Show();
        }


        // 取消按钮点击事件处理程序
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // 在这里取消异步操作
            if (_backgroundWorker != null && _backgroundWorker.WorkerSupportsCancellation)
            {
                // CancelAsync only sets CancellationPending, and the work stops when its own code
                // checks that flag, so the form closes before the worker has ended.
                _backgroundWorker.CancelAsync();
            }

            // 关闭窗体
            this.Close();
        }
    }
}
