using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelneFen.Services;

namespace PelneFen.Views
{
    /// <summary>
    /// 商品黑名单窗口 - 按店铺查看、搜索和移除被拉黑的商品
    /// </summary>
    public partial class BlacklistWindow : Window
    {
        private BlacklistService? _service;

        public BlacklistWindow()
        {
            InitializeComponent();
            LoadShops();
        }

        /// <summary>
        /// 加载店铺列表及各店铺的黑名单数量（保留当前选中的店铺）
        /// </summary>
        private void LoadShops()
        {
            var selectedId = ShopComboBox.SelectedValue as string;
            var accounts = new AccountService().GetAllAccounts();
            var counts = BlacklistService.GetAllShopBlacklistCounts(accounts.Select(a => a.Id).ToList());
            ShopComboBox.ItemsSource = accounts
                .Select(a => new { a.Id, DisplayName = $"{a.ShopName} ({counts[a.Id]})" })
                .ToList();
            if (selectedId != null) ShopComboBox.SelectedValue = selectedId;
            else if (accounts.Count > 0) ShopComboBox.SelectedIndex = 0;
        }

        private void ShopComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var id = ShopComboBox.SelectedValue as string;
            _service = id == null ? null : new BlacklistService(id);
            LoadItems();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => LoadItems();

        /// <summary>
        /// 按搜索词加载当前店铺的黑名单（空搜索词显示全部）
        /// </summary>
        private void LoadItems()
        {
            var items = _service?.SearchBlacklist(SearchTextBox.Text) ?? new List<BlacklistService.BlacklistItem>();
            BlacklistGrid.ItemsSource = items;
            CountText.Text = $"共 {_service?.GetBlacklistCount() ?? 0} 个商品，显示 {items.Count} 个";
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            var ids = BlacklistGrid.SelectedItems.Cast<BlacklistService.BlacklistItem>().Select(i => i.ItemId).ToList();
            if (_service == null || ids.Count == 0)
            {
                MessageBox.Show("请先选择要移除的商品", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var removed = _service.RemoveFromBlacklistBatch(ids);
            LoadShops();
            LoadItems();
            MessageBox.Show($"已移除 {removed} 个商品", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (_service == null) return;
            if (MessageBox.Show("确定清空该店铺的黑名单？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _service.ClearBlacklist();
            LoadShops();
            LoadItems();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
