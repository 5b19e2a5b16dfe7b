using ClosedXML.Excel;
using PelneFen.Models;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class ExportServiceTests
{
    /// <summary>
    /// As the plan lists call it: the shown rows with the grid's columns (bound paths; a template
    /// column without one has an empty Field), of which only the visible ones go out, in display order.
    /// </summary>
    [Fact]
    public void ExportPlans_WritesRowsUnderVisibleColumnsInDisplayOrder()
    {
        var rows = new List<PlanData>
        {
            new() { PlanId = "101", PlanName = "春季上新", Cost = "10.00", GMV = "25.50" },
            new() { PlanId = "102", PlanName = "清仓", Cost = "¥1,000.00", GMV = string.Empty }
        };
        var columns = new List<ColumnConfig>
        {
            new() { Field = "PlanId", Header = "计划ID", SortIndex = 4, Width = 110 },
            new() { Field = "PlanName", Header = "计划名称", SortIndex = 0, Width = 200 },
            new() { Field = "Cost", Header = "花费", SortIndex = 1, Width = 90, IsVisible = false },
            new() { Field = "Profit", Header = "盈亏", SortIndex = 2, Width = 90, DataType = ColumnDataType.Currency },
            new() { Field = string.Empty, Header = "主图", SortIndex = 3, Width = 64 }
        };

        var path = new ExportService().ExportPlans(rows, "计划_" + Guid.NewGuid().ToString("N"), columns);
        try
        {
            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet("数据");
            var cells = sheet.RangeUsed()!.Rows().Select(r => r.Cells().Select(c => c.GetString()).ToArray()).ToArray();

            Assert.Equal(new[]
            {
                new[] { "计划名称", "盈亏", "主图", "计划ID" },
                new[] { "春季上新", "+15.50", "", "101" },
                new[] { "清仓", "--", "", "102" }
            }, cells);
            Assert.Equal(200 / 7d, sheet.Column(1).Width, 3);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
