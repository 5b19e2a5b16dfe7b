/*
 * Tree-view models for browsing and selecting cache entries: ShopCacheInfo is a per-shop root
 * holding CacheItemInfo nodes, which can nest further through SubItems. Setting IsSelected on a
 * node pushes the same value down through its descendants' setters, while UpdateSelectedState,
 * when called on a parent, derives its state from its children. Both classes raise PropertyChanged
 * so bound checkboxes and size labels refresh, and FormatSize turns byte counts into readable text
 * for both.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelneFen.Models
{
    /// <summary>
    /// 通用缓存项信息，用于 TreeView 显示
    /// </summary>
    public class CacheItemInfo : INotifyPropertyChanged
    {
        private bool _isSelected = false;
        private bool _isExpanded = true;

        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        /// <summary>
        /// Computed on read; SizeBytes raises no notification, so changing it does not refresh this
        /// text.
        /// </summary>
        public string SizeDisplay => FormatSize(SizeBytes);
        public string Category { get; set; } = string.Empty;
        public List<CacheItemInfo> SubItems { get; set; } = new List<CacheItemInfo>();

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // When the node already holds the value, its children are not visited, even if
                // some of them differ.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                    // 同步子项
                    foreach (var sub in SubItems)
                    {
                        // Each child's setter cascades further, so the whole subtree ends with the
                        // same value.
                        sub.IsSelected = value;
                    }
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 是否是分类节点（如"浏览器缓存"）
        /// </summary>
        public bool IsCategory { get; set; } = false;

        /// <summary>
        /// 是否是浏览器缓存父节点
        /// </summary>
        public bool IsBrowserCacheParent { get; set; } = false;

        /// <summary>
        /// 父节点引用
        /// </summary>
        public CacheItemInfo? Parent { get; set; }

        /// <summary>
        /// 更新选中状态（根据子项状态）
        /// </summary>
        public void UpdateSelectedState()
        {
            // A leaf keeps its own state.
            if (SubItems.Count == 0) return;
            bool allSelected = SubItems.All(item => item.IsSelected);
            bool anySelected = SubItems.Any(item => item.IsSelected);
            // Only unanimous child states move the parent: all selected sets it true, none
            // selected sets it false, and a mix keeps its previous value, so a selected parent
            // stays selected when one of three children is unchecked. The field is written
            // directly so the setter's downward cascade does not run.
            if (allSelected && !_isSelected)
            {
                _isSelected = true;
                OnPropertyChanged(nameof(IsSelected));
            }
            else if (!anySelected && _isSelected)
            {
                _isSelected = false;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            // Divides by 1024 until below 1024 or TB is reached, with up to two decimals: 1536
            // gives "1.5 KB", 1048576 gives "1 MB", and negative values stay in bytes.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 店铺缓存信息
    /// </summary>
    public class ShopCacheInfo : INotifyPropertyChanged
    {
        private bool _isSelected = false;
        private bool _isExpanded = true;
        private long _totalSizeBytes;

        public string ShopId { get; set; } = string.Empty;
        public string ShopName { get; set; } = string.Empty;
        public string CachePath { get; set; } = string.Empty;

        public long TotalSizeBytes
        {
            get => _totalSizeBytes;
            set
            {
                if (_totalSizeBytes != value)
                {
                    _totalSizeBytes = value;
                    OnPropertyChanged();
                    // TotalSizeDisplay depends on this value, so both are notified.
                    OnPropertyChanged(nameof(TotalSizeDisplay));
                }
            }
        }

        public string TotalSizeDisplay => CacheItemInfo.FormatSize(TotalSizeBytes);

        public List<CacheItemInfo> CacheItems { get; set; } = new List<CacheItemInfo>();

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                    // 同步子项
                    foreach (var item in CacheItems)
                    {
                        // Same downward cascade as CacheItemInfo, reaching every item and its
                        // sub-items.
                        item.IsSelected = value;
                    }
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged();
                }
            }
        }

        public void UpdateTotalSize()
        {
            // Sums SizeBytes of the direct CacheItems only; an empty list gives 0, and the setter
            // notifies only when the total changes.
            TotalSizeBytes = CacheItems.Sum(item => item.SizeBytes);
        }

        /// <summary>
        /// 更新选中状态（根据子项状态）
        /// </summary>
        public void UpdateSelectedState()
        {
            if (CacheItems.Count == 0) return;
            bool allSelected = CacheItems.All(item => item.IsSelected);
            bool anySelected = CacheItems.Any(item => item.IsSelected);
            // Same unanimous-only rule as CacheItemInfo.UpdateSelectedState, applied to the shop's
            // items.
            if (allSelected && !_isSelected)
            {
                _isSelected = true;
                OnPropertyChanged(nameof(IsSelected));
            }
            else if (!anySelected && _isSelected)
            {
                _isSelected = false;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
