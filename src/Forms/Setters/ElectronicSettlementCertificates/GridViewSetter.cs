/*
 * Sets up the electronic settlement certificate list grid: ten text columns bound to
 * EcSettlCertResultItem members, then a bold header font and a taller header row.
 */
using DordaVik.FormSetter;
using DordaVik.Result.ElectronicSettlementCertificates;
using System.Drawing;
using System.Windows.Forms;

namespace DordaVik.Forms.Setters.ElectronicSettlementCertificates
{
    public class GridViewSetter : GridViewSetterBase
    {
        public void setDgvEcSettlCertList(DataGridView dgv)
        {
            dgv.AutoGenerateColumns = false;
            dgv.Columns.Clear();

            // nameof ties each DataPropertyName to an EcSettlCertResultItem member, so renaming a
            // member renames the binding with it.
            AddDGVColumn(dgv, "姓名", nameof(EcSettlCertResultItem.Name), 80);
            AddDGVColumn(dgv, "发票号码", nameof(EcSettlCertResultItem.InvNo), 250);
            AddDGVColumn(dgv, "打印日期", nameof(EcSettlCertResultItem.PrintDate), 100);
            AddDGVColumn(dgv, "打印时间", nameof(EcSettlCertResultItem.PrintTime), 80);
            AddDGVColumn(dgv, "总金额", nameof(EcSettlCertResultItem.PatAmount), 120);
            AddDGVColumn(dgv, "就诊类型", nameof(EcSettlCertResultItem.AdmDesc), 120);
            AddDGVColumn(dgv, "患者ID", nameof(EcSettlCertResultItem.PatDr), 120);
            AddDGVColumn(dgv, "上传批次号", nameof(EcSettlCertResultItem.UpldBchno), 200);
            AddDGVColumn(dgv, "上传成功标志", nameof(EcSettlCertResultItem.UploadFlag), 120);
            AddDGVColumn(dgv, "上传时间", nameof(EcSettlCertResultItem.UpdateDateTime), 300);

            // This font applies to column headers only; cell text keeps the grid's own font.
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("宋体", 9, FontStyle.Bold);
            dgv.ColumnHeadersHeight = 30;
        }
    }
}
