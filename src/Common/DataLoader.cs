/*
 * Runs a caller-supplied query on a BackgroundWorker while a ProgressDialog shows how far it has
 * got. The constructor wires the worker's events, and each start creates the dialog, stores the
 * completion callback and passes the total to the worker. Completion closes the dialog. It then
 * reports an error or cancellation in a message box, or hands the query's count and error text to
 * the callback. Last, it disposes the worker and the dialog.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace DordaVik.Common
{
    public class DataLoader : IDisposable
    {
        /// <summary>
        /// The query reports progress as a count measured against the total given to
        /// StartQueryExportData, returns its own count, and passes error text back through err.
        /// </summary>
        public delegate int MyFunc<T1>(out T1 err, ProgressCallback progressCallback);
        private MyFunc<string> _queryExportDataAction;
        public delegate void ProgressCallback(int progress);
        private ProgressDialog progressDialog;
        private BackgroundWorker _backgroundWorker = new BackgroundWorker();
        private Form mainForm;
        private Action<int, string> _onCompleted;


        public DataLoader(MyFunc<string> queryExportDataAction, Form frm)
        {
            mainForm = frm;
            _queryExportDataAction = queryExportDataAction ?? throw new ArgumentNullException(nameof(queryExportDataAction));
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += BackgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            _backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;


        }
        public void StartQueryExportData(int total, Action<int, string> onCompleted)
        {
            // While the worker is busy a second start does nothing, so the dialog of the running
            // work stays the one that completion closes.
            if (_backgroundWorker.IsBusy)
                return;

            //初始化进度条
            progressDialog = new ProgressDialog(_backgroundWorker);

            // The dialog holds the worker so its cancel button can request cancellation; a null
            // form makes it show without an owner.
            if (mainForm == null)
            {
                progressDialog.Show();
            }
            else
            {
                progressDialog.Show(mainForm);
            }

            _onCompleted = onCompleted;
            _backgroundWorker.RunWorkerAsync(total);
        }
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string err = "";
            // 获取传递给RunWorkerAsync的参数
            var total = (int)e.Argument;
            // 设置进度条的最大值
            progressDialog.SetProgress(total);


            // Cancellation is raised as an exception from inside the callback, so it reaches
            // RunWorkerCompleted as e.Error, which is taken there as a cancellation.
            var result = _queryExportDataAction(out err, progress =>
            {
                // This runs on the worker thread, and ReportProgress raises ProgressChanged on the
                // UI thread. Values are counts, not percentages: with a total of 200, a report of
                // 50 shows 50 of 200.
                if (!_backgroundWorker.CancellationPending)
                {
                    _backgroundWorker.ReportProgress(progress);
                }
                else
                {
                    throw new OperationCanceledException();
                }
            });

            e.Result = Tuple.Create(result, err);

        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 未取消时等待1秒再关闭进度条窗口
            if (!_backgroundWorker.CancellationPending)
            {
                // After a cancel, CancellationPending stays set, so the dialog closes at once
                // instead of after the one-second wait.
                Thread.Sleep(1000);
            }
            // 工作完成后关闭进度条窗口
            progressDialog.Close();

            // e.Cancelled stays false because DoWork never sets e.Cancel, so a cancellation is
            // recognised here by the exception type.
            if (e.Error != null && !(e.Error is OperationCanceledException))
            {
                MessageBox.Show("An error occurred: " + e.Error.Message);
                // 处理工作线程中的异常
            }
            else if (e.Cancelled || e.Error is OperationCanceledException)
            {
                MessageBox.Show("Operation was cancelled.");
                // 处理工作线程被取消的情况
            }
            else
            {
                //Read the result from Dowork Method
                var results = (Tuple<int,string>)e.Result;
                var count = results.Item1;
                var err = results.Item2;
                // The callback runs only on success; errors and cancellations end with the message
                // box alone.
                if (_onCompleted != null)
                    _onCompleted(count, err);


            }
            Dispose();


        }


        // 工作线程的进度改变事件处理程序
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressDialog.UpdateProgress(e.ProgressPercentage);

        }


        /// <summary>
        /// Before any start, progressDialog is still null, so the second call throws.
        /// </summary>
        public void Dispose()
        {
            _backgroundWorker.Dispose();
            progressDialog.Dispose();
        }
    }
}
