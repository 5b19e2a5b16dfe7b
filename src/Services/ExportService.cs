/*
 * Writes a sequence of objects to a one-sheet Excel workbook with ClosedXML, taking columns and
 * their order from a list of column settings. ExportPlans builds a timestamped path in an Exports
 * folder beside the application, creates the folder if needed, and passes the work to
 * ExportToExcel. ExportToExcel writes a styled header row, then one row per item, reading each
 * value through reflection by property name. It then applies per-type number formats, column
 * widths, borders and a frozen header row, and saves the file.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// 导出服务 - 支持导出方案为Excel
    /// </summary>
    public class ExportService
    {
        /// <summary>
        /// 导出数据到Excel（支持自定义格式和列顺序）
        /// </summary>
        public void ExportToExcel<T>(IEnumerable<T> data, string filePath, List<ColumnConfig> columns)
        {
            // The using declaration disposes the workbook when the method ends, after SaveAs has
            // run.
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("数据");

            // 按配置的顺序排列列
            var orderedColumns = columns
                .Where(c => c.IsVisible)
                .OrderBy(c => c.SortIndex)
                .ToList();

            // 写入表头
            for (int i = 0; i < orderedColumns.Count; i++)
            {
                // ClosedXML cells are 1-based, so list index i maps to column i + 1. The header
                // takes row 1, so data starts at row 2.
                var cell = worksheet.Cell(1, i + 1);
                cell.Value = orderedColumns[i].Header;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromColor(System.Drawing.Color.FromArgb(240, 240, 240));
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // 写入数据
            int row = 2;
            foreach (var item in data)
            {
                for (int i = 0; i < orderedColumns.Count; i++)
                {
                    // The property is looked up by name on the static type T, not on the item's
                    // runtime type. When no public property matches Field, GetProperty yields null
                    // and the cell gets an empty string.
                    var rawValue = typeof(T)
                        .GetProperty(orderedColumns[i].Field)?
                        .GetValue(item);
                    // A null value becomes "" so the cell is never left unset.
                    var propertyValue = rawValue?.ToString() ?? "";
                    
                    var cell = worksheet.Cell(row, i + 1);

                    // The value is first written as its ToString() text. For formatted column types a
                    // numeric or date value is then written as is, so the number formats below apply.
                    cell.Value = propertyValue;

                    // 根据列类型设置单元格格式
                    switch (orderedColumns[i].DataType)
                    {
                        case ColumnDataType.Currency:
                            // SetTypedValue overwrites the text only for DateTime and numeric
                            // values. A value of any other type stays as text, and the number
                            // format below then has no visible effect on it.
                            SetTypedValue(cell, rawValue);
                            cell.Style.NumberFormat.Format = "¥#,##0.00";
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            break;
                        case ColumnDataType.Number:
                            SetTypedValue(cell, rawValue);
                            cell.Style.NumberFormat.Format = "#,##0";
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            break;
                        case ColumnDataType.Percent:
                            SetTypedValue(cell, rawValue);
                            // Excel's percent format multiplies by 100 for display, so a stored
                            // 0.125 shows as 12.50%.
                            cell.Style.NumberFormat.Format = "0.00%";
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            break;
                        case ColumnDataType.Date:
                            SetTypedValue(cell, rawValue);
                            cell.Style.NumberFormat.Format = "yyyy-MM-dd";
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            break;
                        default:
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                            break;
                    }
                }
                // After the loop, row is one past the last written row. With 3 items it ends at 5,
                // so the border range below spans rows 1 to 4.
                row++;
            }

            // 调整列宽
            for (int i = 1; i <= orderedColumns.Count; i++)
            {
                // The configured width is divided by 7 to get the Excel column width, so a Width
                // of 140 becomes 20.
                worksheet.Column(i).Width = orderedColumns[i - 1].Width / 7d;
            }

            // 设置表格边框
            var dataRange = worksheet.Range(1, 1, row - 1, orderedColumns.Count);
            // With no data items, row stays 2, so the bordered range covers only the header row.
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

            // 冻结首行
            worksheet.SheetView.FreezeRows(1);

            workbook.SaveAs(filePath);
        }

        private static void SetTypedValue(IXLCell cell, object? rawValue)
        {
            if (rawValue is DateTime dateValue)
                cell.Value = dateValue;
            else if (rawValue is byte || rawValue is sbyte || rawValue is short || rawValue is ushort
                || rawValue is int || rawValue is uint || rawValue is long || rawValue is ulong
                || rawValue is float || rawValue is double || rawValue is decimal)
                cell.Value = Convert.ToDouble(rawValue);
        }

        /// <summary>
        /// 导出方案（计划）到Excel（支持自定义格式和列顺序）
        /// </summary>
        public string ExportPlans<T>(IEnumerable<T> plans, string planType, List<ColumnConfig> columns)
        {
            // The name is planType followed by local time to the second (8 date digits, an
            // underscore, 6 time digits). Two exports of the same planType within one second
            // therefore get the same path.
            var fileName = $"{planType}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports", fileName);

            // The folder is created on demand, so the first export works even when Exports does
            // not exist yet.
            var directory = Path.GetDirectoryName(filePath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            ExportToExcel(plans, filePath, columns);

            // The full path is returned so the caller can show or open the file.
            return filePath;
        }
    }
}
