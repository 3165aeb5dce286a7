/*
 * Exports tabular data for Excel in two ways: a DataTable is written into a hidden Excel instance
 * driven through COM interop and saved to a given path, and a DataGridView is written as a
 * tab-separated Unicode text file the user picks. The DataTable export keeps the Excel application
 * in a static field, fills each sheet with one bulk array assignment, then hands off to EndReport,
 * which closes the workbooks, quits and releases the COM objects and forces a garbage collection.
 * Tables over 65536 rows are split across sheets of 65535 data rows each. Errors in the DataTable
 * path are shown in a message box and reported by an empty return string.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
namespace DordaVik.Common
{
	public class ExportToExcel
	{
		/// <summary>
		/// Shared between DataTabletoExcel, which creates it, and EndReport, which quits it,
		/// releases it and sets it back to null; each export makes a fresh instance.
		/// </summary>
		private static Microsoft.Office.Interop.Excel.Application m_xlApp;
		/// <summary>
		/// Returns strFileName once the copy is saved, or an empty string when the table is null or
		/// the export throws.
		/// </summary>
		public static string DataTabletoExcel(System.Data.DataTable tmpDataTable, string strFileName)
		{
			if (tmpDataTable == null)
			{
				return "";
			}

			long rowNum = tmpDataTable.Rows.Count;
			int columnNum = tmpDataTable.Columns.Count;

			// Creates the Excel application through COM from its class id; alerts are turned off
			// and the window hidden so nothing prompts during the export.
			m_xlApp = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

			m_xlApp.DisplayAlerts = false;
			m_xlApp.Visible = false;
			Microsoft.Office.Interop.Excel.Workbooks workbooks = m_xlApp.Workbooks;
			Microsoft.Office.Interop.Excel.Workbook workbook = workbooks.Add(XlWBATemplate.xlWBATWorksheet);
			Microsoft.Office.Interop.Excel.Worksheet worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets[1];
			try
			{
				// Above 65536 rows the data is split into blocks of 65535 rows, one per sheet,
				// each under its own header row. For 70000 rows, 70000 / 65535 is 1 and 65535 <
				// 70000, so sheetNum becomes 2: sheet 1 takes rows 0 to 65534 and sheet 2 rows
				// 65535 to 69999.
				if (rowNum > 65536L)
				{
					long excelRow = 65535L;
					int sheetNum = (int)(rowNum / excelRow);
					if (sheetNum * excelRow < rowNum)
					{
						sheetNum++;
					}
					for (int k = 1; k <= sheetNum; k++)
					{
						// Only the first block reuses the template's single sheet; each later
						// block adds a new sheet, with every optional argument left as
						// Missing.Value.
						if (k > 1)
						{
							object missing = Missing.Value;
							worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.Add(missing, missing, missing, missing);
						}
						else
						{
							worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets[k];
						}
						// The buffer always holds a full block plus the header. Only the first
						// rowIndex + 1 rows are written later, so a short last sheet leaves the rest
						// of the buffer unused.
						string[,] array = new string[excelRow + 1L, columnNum];
						// This branch writes the raw captions as headers; the label mapping is
						// applied only in the single-sheet branch.
						for (int n = 0; n < columnNum; n++)
						{
							array[0, n] = tmpDataTable.Columns[n].Caption;
						}
						Microsoft.Office.Interop.Excel.Range c = worksheet.Range[worksheet.Cells[1, 1],worksheet.Cells[1, columnNum]];
						c.Interior.ColorIndex = 15;
						c.Font.Bold = true;
						c.Font.Size = 9;

						// int.Parse of the string converts the long block bound to int and throws
						// rather than wraps if it would not fit.
						int startRow = int.Parse(((k - 1) * excelRow).ToString());
						int i = 0;
						int rowIndex = 0;
						int endRow;
						// A full block ends at excelRow * k; the last block ends at the table's
						// row count instead, 70000 in the example above.
						if (excelRow * k < rowNum)
						{
							endRow = int.Parse((excelRow * k).ToString());
						}
						else
						{
							endRow = (int)rowNum;
						}
						for (i = startRow; i < endRow; i++)
						{
							// rowIndex reaches 1 on the first data row, since buffer row 0 holds
							// the header, and ends as the number of rows in this block, 4465 for
							// the second sheet above.
							rowIndex++;
							for (int j = 0; j < columnNum; j++)
							{
								object obj = tmpDataTable.Rows[i][tmpDataTable.Columns[j].ToString()];
								// The leading apostrophe makes Excel keep each trimmed value as
								// text, so long digit strings are not turned into numbers.
								array[rowIndex, j] = ((obj == null) ? "" : ("'" + obj.ToString().Trim()));
							}
							// DoEvents after each row lets the form handle pending messages while
							// a large table is copied.
							System.Windows.Forms.Application.DoEvents();
						}

						c = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[rowIndex + 1, columnNum]];
						// One Value2 assignment writes the whole range in a single COM call
						// instead of one call per cell; the range spans rowIndex + 1 rows, so only
						// the filled part of the buffer is sent.
						c.Value2 = array;
						worksheet.Columns.EntireColumn.AutoFit();
						m_xlApp.WindowState = XlWindowState.xlMaximized;
						// Font size, row height, borders and alignment are set over header and
						// data together, after the columns have been auto-fitted.
						c = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[rowIndex + 1, columnNum]];
						c.Font.Size = 9;
						c.RowHeight = 14.25;
						c.Borders.LineStyle = 1;
						c.HorizontalAlignment = 1;
					}
				}
				else
				{
					// Here the whole table fits one sheet, so the buffer holds every row plus the
					// header.
					string[,] array = new string[rowNum + 1L, columnNum];
					for (int l = 0; l < columnNum; l++)
					{
						string str = "";
						// Known column captions are replaced by Chinese display labels; any other
						// caption is used unchanged.
						switch (tmpDataTable.Columns[l].Caption)
						{
							case "Adm_Dr":
								str = "HIS就诊号";
								break;
							case "MdtrtID":
								str = "医保住院号";
								break;
							case "PatientName":
								str = "姓名";
								break;
							case "Age":
								str = "年龄";
								break;
							case "Gend":
								str = "性别";
								break;
							case "PsnCertNO":
								str = "身份证号";
								break;
							case "EmpName":
								str = "单位或地址";
								break;
							case "PsnType":
								str = "医保类型";
								break;
							case "AdmInDepName":
								str = "病人部门名称";
								break;
							case "AdmBed":
								str = "床号";
								break;
							case "MainDiagName":
								str = "入院诊断";
								break;
							case "AttendDoctorNO":
								str = "床位医生";
								break;
							case "ChiefPhyDocName":
								str = "门诊医生";
								break;
							case "OpertName":
								str = "入院登记人姓名";
								break;
							case "RegDate":
								str = "入院登记时间";
								break;
							case "insuplcAdmdvs":
								str = "参保地区划";
								break;
							case "InHospNo":
								str = "HIS住院号";
								break;
							case "Address":
								str = "现住址";
								break;
							default:
								str = tmpDataTable.Columns[l].Caption;
								break;
						}
						array[0, l] = str;
					}

					Microsoft.Office.Interop.Excel.Range c= worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[1, columnNum]];
					c.Interior.ColorIndex = 15;
					c.Font.Bold = true;
					c.Font.Size = 9;

					for (int i = 0; i < rowNum; i++)
					{
						for (int j = 0; j < columnNum; j++)
						{
							object obj = tmpDataTable.Rows[i][tmpDataTable.Columns[j].ToString()];
							// Data row i goes to buffer row i + 1, below the header.
							array[i + 1, j] = ((obj == null) ? "" : ("'" + obj.ToString().Trim()));
						}
						System.Windows.Forms.Application.DoEvents();
					}
					// rowNum + 1 covers the header and all rows, matching the buffer size exactly.
					c = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[rowNum + 1, columnNum]];
					c.Value2 = array;
					worksheet.Columns.EntireColumn.AutoFit();

					m_xlApp.WindowState = XlWindowState.xlMaximized;

					c = worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[rowNum + 1, columnNum]];
					c.Font.Size = 9;
					c.RowHeight = 14.25;
					c.Borders.LineStyle = 1;
					c.HorizontalAlignment = 1;
				}
				// Marking the workbook saved and writing with SaveCopyAs leaves the workbook
				// itself unchanged in Excel's view, so the close in EndReport does not treat it as
				// modified.
				workbook.Saved = true;
				workbook.SaveCopyAs(strFileName);
				return strFileName;
			}
			catch (Exception ex)
			{
				// Any error while filling, styling or saving is shown to the user here instead of
				// being thrown to the caller.
				MessageBox.Show("导出异常：" + ex.Message, "导出异常", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return "";
			}
			finally
			{
				// This runs on success and on failure, so the hidden Excel instance is shut down
				// either way. The sheet and workbook are released first, so they do not keep it
				// running.
				Marshal.ReleaseComObject(worksheet);
				Marshal.ReleaseComObject(workbook);
				EndReport();
			}
		}

		private static void EndReport()
		{
			// Each quit call can throw once Excel is already closing, so errors are ignored and
			// the release steps in finally still run. Workbooks is taken before the quit, since
			// reading it afterwards throws and would skip the release.
			Microsoft.Office.Interop.Excel.Workbooks workbooks = null;
			try
			{
				workbooks = m_xlApp.Workbooks;
				workbooks.Close();
				m_xlApp.Workbooks.Application.Quit();
				m_xlApp.Application.Quit();
				m_xlApp.Quit();
			}
			catch
			{
			}
			finally
			{
				try
				{
					// Nothing is read from Excel here. Final release drops every reference the
					// wrappers took, m_xlApp.Application included, as it is the same object.
					if (workbooks != null) Marshal.FinalReleaseComObject(workbooks);
					Marshal.FinalReleaseComObject(m_xlApp);
					m_xlApp = null;
				}
				catch
				{
				}
				try
				{
					killProcessThread();
				}
				catch
				{
				}
				// This collects the runtime wrappers still holding COM references, ranges among
				// them, and waits for their release, so the Excel process can exit.
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}

		/// <summary>
		/// Kills each process whose id, held as a string, is in the list; a bad id or a failed kill
		/// is skipped and the loop goes on.
		/// </summary>
		private static void killProcessThread()
		{
			ArrayList arrayList = new ArrayList();
			for (int i = 0; i < arrayList.Count; i++)
			{
				try
				{
					Process processById = Process.GetProcessById(int.Parse((string)arrayList[i]));
					processById.Kill();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Asks for a path and writes the grid as tab-separated UTF-16 text: a header line of
		/// visible column titles, then one line per grid row, each field followed by a tab. Nothing
		/// happens if the dialog is cancelled.
		/// </summary>
		public static void GridViewToExcel(DataGridView m_DataView)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = "保存EXECL文件";
			saveFileDialog.Filter = "EXECL文件(*.xls) |*.xls |所有文件(*.*) |*.*";
			saveFileDialog.FilterIndex = 1;
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				string fileName = saveFileDialog.FileName;
				// The old file is removed first, so OpenOrCreate below starts from an empty file
				// rather than overwriting only the start of the old content.
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}

				//创建文件到本地
				FileStream fileStream;
				StreamWriter streamWriter;
				string text = "";
				fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write);
				streamWriter = new StreamWriter(fileStream, System.Text.Encoding.Unicode);

				for (int j = 0; j < m_DataView.Columns.Count; j++)
				{
					if (m_DataView.Columns[j].Visible)
					{
						text = text + m_DataView.Columns[j].HeaderText + Convert.ToChar(9).ToString();
					}
				}
				streamWriter.WriteLine(text);
				text = "";
				for (int i = 0; i < m_DataView.Rows.Count; i++)
				{
					// Column 0 is written before the loop over the other columns with the same
					// rules: hidden columns are skipped and a null cell becomes a single space.
					if (m_DataView.Columns[0].Visible)
					{
						if (m_DataView.Rows[i].Cells[0].Value == null)
						{
							text = text + " " + Convert.ToChar(9).ToString();
						}
						else
						{
							// Line breaks and tabs become spaces here too, as for the values below.
							text = text + m_DataView.Rows[i].Cells[0].Value.ToString().Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ') + Convert.ToChar(9).ToString();
						}
					}
					for (int j = 1; j < m_DataView.Columns.Count; j++)
					{
						if (m_DataView.Columns[j].Visible)
						{
							if (m_DataView.Rows[i].Cells[j].Value == null)
							{
								text = text + " " + Convert.ToChar(9).ToString();
							}
							else
							{
								string tempstring = "";
								tempstring = m_DataView.Rows[i].Cells[j].Value.ToString();
								// A line break or tab would split the record or shift later
								// fields, so each becomes a space; a CRLF pair becomes one space.
								if (tempstring.IndexOfAny(new char[] { '\r', '\n' }) >= 0)
								{
									tempstring = tempstring.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
								}
								if (tempstring.IndexOf("\t") >= 0)
								{
									tempstring = tempstring.Replace("\t", " ");
								}
								text = text + tempstring + Convert.ToChar(9).ToString();
							}
						}
					}
					streamWriter.WriteLine(text);
					text = "";
				}
				// Closing the writer flushes its buffered text to the file.
				streamWriter.Close();
				fileStream.Close();
				System.Windows.Forms.MessageBox.Show("保存EXCEL成功");
			}
		}
	}
}
