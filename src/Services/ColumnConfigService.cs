/*
 * Saves and restores DataGrid column order, width and visibility per account and list type as
 * indented JSON, matching saved columns to grid columns by header text. ExtractColumnConfig reads
 * a grid's current layout, SaveColumnConfigs writes it, GetColumnConfigs reads it back, and
 * ApplyColumnConfig pushes it onto a grid. The first ApplyColumnConfig call for a grid snapshots
 * that grid's layout as its default. It therefore has to run before the user changes the layout if
 * a reset is to restore the XAML layout. ResetToDefault deletes the file, so the next read yields
 * an empty list, and applying that list puts the snapshot back.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelneFen.Models;

namespace PelneFen.Services;

/// <summary>
/// 列配置服务：按账号和列表类型保存、应用列顺序、列宽和可见性（Config/columns/{accountId}_{ListType}.json）
/// </summary>
public class ColumnConfigService
{
    /// <summary>
    /// Single shared instance; the private constructor keeps other code from creating another.
    /// </summary>
    public static ColumnConfigService Instance { get; } = new ColumnConfigService();

    /// <summary>
    /// The folder is created on the first save, not here.
    /// </summary>
    private readonly string _configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "columns");

    // The first layout seen of each grid (its XAML layout, taken before anything is applied);
    // an empty configuration puts it back, which is how a reset restores the default.
    private readonly ConditionalWeakTable<DataGrid, List<ColumnConfig>> _defaultLayouts = new();

    private ColumnConfigService()
    {
    }

    /// <summary>
    /// 读取保存的列配置，没有或无法读取时返回空列表
    /// </summary>
    public List<ColumnConfig> GetColumnConfigs(string accountId, ListType listType)
    {
        try
        {
            var path = GetConfigPath(accountId, listType);
            if (!File.Exists(path)) return new List<ColumnConfig>();
            var config = JsonSerializer.Deserialize<ListColumnConfig>(File.ReadAllText(path));
            return config?.Columns ?? new List<ColumnConfig>();
        }
        catch
        {
            // Any read or parse failure yields an empty list, which ApplyColumnConfig treats as
            // restore defaults.
            return new List<ColumnConfig>();
        }
    }

    /// <summary>
    /// 按列标题应用列顺序、列宽和可见性；空列表恢复该表格首次见到的默认布局
    /// </summary>
    public void ApplyColumnConfig(DataGrid dataGrid, List<ColumnConfig> configs)
    {
        // The factory runs only once per grid, and the weak table lets a closed grid be collected.
        // The list type argument is not read by ExtractColumnConfig.
        var defaults = _defaultLayouts.GetValue(dataGrid, g => ExtractColumnConfig(g, default));
        if (configs.Count == 0) configs = defaults;

        // Ascending SortIndex: each column moved to its place leaves the ones placed before it.
        foreach (var config in configs.OrderBy(c => c.SortIndex))
        {
            // Only the first column with a matching header is changed; saved headers with no
            // matching column are skipped.
            var column = dataGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == config.Header);
            if (column == null) continue;
            // An out-of-range index is clamped, e.g. SortIndex 12 on an 8-column grid becomes 7.
            column.DisplayIndex = Math.Clamp(config.SortIndex, 0, dataGrid.Columns.Count - 1);
            // A width of zero or less leaves the column's current width.
            if (config.Width > 0) column.Width = new DataGridLength(config.Width);
            column.Visibility = config.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 读取表格当前的列配置（需在 UI 线程调用）
    /// </summary>
    public List<ColumnConfig> ExtractColumnConfig(DataGrid dataGrid, ListType listType)
    {
        // Star or auto widths are saved as ActualWidth, so reapplying them fixes the column to
        // that many pixels.
        return dataGrid.Columns.Select(column => new ColumnConfig
        {
            Field = GetBindingPath(column),
            Header = column.Header?.ToString() ?? string.Empty,
            IsVisible = column.Visibility == Visibility.Visible,
            SortIndex = column.DisplayIndex,
            Width = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth
        }).ToList();
    }

    /// <summary>
    /// 保存列配置
    /// </summary>
    public void SaveColumnConfigs(string accountId, ListType listType, List<ColumnConfig> configs)
    {
        try
        {
            Directory.CreateDirectory(_configDir);
            // LastUpdated is local time.
            var config = new ListColumnConfig { ListType = listType, Columns = configs, LastUpdated = DateTime.Now };
            File.WriteAllText(GetConfigPath(accountId, listType),
                JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"保存列配置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 删除保存的列配置，之后应用的空配置恢复默认布局
    /// </summary>
    public void ResetToDefault(string accountId, ListType listType)
    {
        try
        {
            // A missing file is not an error for File.Delete; other failures are only logged.
            File.Delete(GetConfigPath(accountId, listType));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"重置列配置失败: {ex.Message}");
        }
    }

    /// <summary>
    /// The enum member name forms part of the file name, e.g. account "a1" gives "a1_&lt;ListType
    /// member&gt;.json".
    /// </summary>
    private string GetConfigPath(string accountId, ListType listType) =>
        Path.Combine(_configDir, $"{accountId}_{listType}.json");

    /// <summary>
    /// 列的绑定路径（模板列取单元格模板中 TextBlock.Text 的绑定），没有时为空
    /// </summary>
    private static string GetBindingPath(DataGridColumn column) => column switch
    {
        DataGridBoundColumn { Binding: Binding binding } => binding.Path?.Path ?? string.Empty,
        DataGridTemplateColumn { CellTemplate: not null } template when template.CellTemplate.LoadContent() is TextBlock textBlock
            => BindingOperations.GetBinding(textBlock, TextBlock.TextProperty)?.Path?.Path ?? string.Empty,
        _ => string.Empty
    };
}
