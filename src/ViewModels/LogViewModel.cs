/*
 * Backs the operation-log screen. The chosen shop, module index, time-range index, keyword and
 * page are turned into a LogFilter and passed to OperationLogService.Query. The returned page and
 * total count then replace the bound properties. The shop dropdown is filled once, at
 * construction, from the shop IDs the log service reports, with an empty-key "all shops" entry
 * first. ClearLogs wipes the store through the service, returns to page 1 and reloads. The page
 * size of 20 is written out both in the filter and in the page-count formula, so the two must
 * change together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PelneFen.Models;
using PelneFen.Services;

namespace PelneFen.ViewModels
{
    public partial class LogViewModel : ObservableObject
    {
        private readonly OperationLogService _logService;

        /// <summary>
        /// Each load replaces this collection outright instead of editing it, so the generated
        /// setter raises the change notification the view rebinds on.
        /// </summary>
        [ObservableProperty] private ObservableCollection<OperationLog> _logList = new ObservableCollection<OperationLog>();
        [ObservableProperty] private string? _selectedShopId;
        /// <summary>
        /// 0 means no module filter; 1 to 7 pick from the module array in LoadLogs by index minus
        /// one.
        /// </summary>
        [ObservableProperty] private int _selectedModuleIndex;
        /// <summary>
        /// 0 is today so far, 1 is all of yesterday, 2 is the last 7 days and 3 is the last 30
        /// days; any other value leaves StartTime and EndTime as LogFilter's defaults.
        /// </summary>
        [ObservableProperty] private int _selectedTimeIndex;
        [ObservableProperty] private string _searchKeyword = string.Empty;
        /// <summary>
        /// One-based page number, passed through unchanged as PageIndex.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _totalPages;
        [ObservableProperty] private int _totalCount;
        [ObservableProperty] private ObservableCollection<KeyValuePair<string, string>> _shopList = new ObservableCollection<KeyValuePair<string, string>>();

        public LogViewModel(OperationLogService logService)
        {
            _logService = logService;
            // Only the shop list is filled here; no logs are queried until LoadLogs runs.
            LoadShopList();
        }

        [RelayCommand]
        public void LoadLogs()
        {
            var filter = new LogFilter
            {
                PageIndex = CurrentPage,
                PageSize = 20,
                Keyword = SearchKeyword
            };

            // The "all shops" entry has an empty key, so choosing it skips the shop filter, the
            // same as having no selection.
            if (!string.IsNullOrEmpty(SelectedShopId))
            {
                filter.ShopIds = new List<string> { SelectedShopId };
            }

            if (SelectedModuleIndex > 0)
            {
                var modules = new[] { "标准计划", "智能推广", "人群定向", "推广单元", "浏览器", "概览", "系统" };
                filter.Modules = new List<string> { modules[SelectedModuleIndex - 1] };
            }

            var now = DateTime.Now;
            switch (SelectedTimeIndex)
            {
                case 0:
                    filter.StartTime = now.Date;
                    filter.EndTime = now;
                    break;
                case 1:
                    filter.StartTime = now.Date.AddDays(-1);
                    // Ends one second before today's midnight, so yesterday runs from 00:00:00 to
                    // 23:59:59 and nothing from today is included.
                    filter.EndTime = now.Date.AddSeconds(-1);
                    break;
                case 2:
                    // A rolling window counted back from the current moment, not from midnight.
                    filter.StartTime = now.AddDays(-7);
                    filter.EndTime = now;
                    break;
                case 3:
                    filter.StartTime = now.AddDays(-30);
                    filter.EndTime = now;
                    break;
            }

            var (logs, totalCount) = _logService.Query(filter);
            LogList = new ObservableCollection<OperationLog>(logs);
            TotalCount = totalCount;
            // Ceiling division by the page size: 41 records give (41 + 19) / 20 = 3 pages, 40 give
            // 2, and 0 give 0.
            TotalPages = (totalCount + 19) / 20;
        }

        [RelayCommand]
        public void ClearLogs()
        {
            _logService.Clear();
            // Resetting before the reload keeps the query from asking for a page past the end of
            // the now-empty store.
            CurrentPage = 1;
            LoadLogs();
        }

        public void LoadShopList()
        {
            var shopIds = _logService.GetAllShopIds();
            ShopList = new ObservableCollection<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("", "全部店铺")
            };
            // Each ID is looked up through a newly constructed AccountService.
            foreach (var shopId in shopIds)
            {
                // 日志目录按账号ID命名，显示时换成店铺名（账号已删除时显示ID）
                ShopList.Add(new KeyValuePair<string, string>(shopId, new AccountService().GetAccountById(shopId)?.ShopName ?? shopId));
            }
        }
    }
}
