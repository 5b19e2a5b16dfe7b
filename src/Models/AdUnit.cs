/*
 * Holds the ad-unit data the app displays and edits. AdUnitData is one row read from JSON, with
 * the JSON keys fixed by the attributes. Every metric is kept as display text, and profit is
 * worked out on read from Cost and GMV. A few non-serialized properties carry UI state such as a
 * loaded picture and a selection flag. AdUnitTabInfo is the per-tab view state: the full row list,
 * the observable list for binding, the date range, loading flags, filter text and cached summary
 * strings. AdUnitPageExtractResult and its helpers mirror a JSON object with debug, error, units,
 * pagination and columns keys, and ManageAdUnitsEventArgs with PlanSelectionInfo carry a plan
 * type, chosen plans and a date range as event data.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace PelneFen.Models
{
    /// <summary>
    /// 推广单元数据
    /// </summary>
    public class AdUnitData : INotifyPropertyChanged
    {
        /// <summary>
        /// 活动ID
        /// </summary>
        [JsonPropertyName("campaignId")]
        public string CampaignId { get; set; } = string.Empty;

        /// <summary>
        /// 活动名称
        /// </summary>
        [JsonPropertyName("campaignName")]
        public string CampaignName { get; set; } = string.Empty;

        /// <summary>
        /// 单元ID
        /// </summary>
        [JsonPropertyName("unitId")]
        public string UnitId { get; set; } = string.Empty;

        /// <summary>
        /// 单元名称
        /// </summary>
        [JsonPropertyName("unitName")]
        public string UnitName { get; set; } = string.Empty;

        /// <summary>
        /// 状态
        /// </summary>
        private string _status = string.Empty;
        /// <summary>
        /// Among the JSON-mapped fields only Status raises PropertyChanged, so a bound row shows a
        /// status change at once; the other data fields are plain auto-properties that notify
        /// nothing when reassigned.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status 
        { 
            get => _status;
            set
            {
                // Writing the same status string again raises no event.
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        /// <summary>
        /// 定向类型 - 商品
        /// </summary>
        [JsonPropertyName("productId")]
        public string ProductId { get; set; } = string.Empty;

        /// <summary>
        /// 定向名称 - 商品
        /// </summary>
        [JsonPropertyName("productName")]
        public string ProductName { get; set; } = string.Empty;

        /// <summary>
        /// 定向名称 - 关键词
        /// </summary>
        [JsonPropertyName("keyword")]
        public string Keyword { get; set; } = string.Empty;

        /// <summary>
        /// 匹配方式
        /// </summary>
        [JsonPropertyName("matchType")]
        public string MatchType { get; set; } = string.Empty;

        /// <summary>
        /// 出价
        /// </summary>
        [JsonPropertyName("bidPrice")]
        public string BidPrice { get; set; } = string.Empty;

        /// <summary>
        /// 版位
        /// </summary>
        [JsonPropertyName("adzone")]
        public string Adzone { get; set; } = string.Empty;

        /// <summary>
        /// 人群设置
        /// </summary>
        [JsonPropertyName("crowd")]
        public string Crowd { get; set; } = string.Empty;

        // --- 数据表格相关列 ---
        
        /// <summary>
        /// 展现量
        /// </summary>
        [JsonPropertyName("impressions")]
        public string Impressions { get; set; } = string.Empty;

        /// <summary>
        /// 点击量
        /// </summary>
        [JsonPropertyName("clicks")]
        public string Clicks { get; set; } = string.Empty;

        /// <summary>
        /// 花费
        /// </summary>
        [JsonPropertyName("cost")]
        public string Cost { get; set; } = string.Empty;

        /// <summary>
        /// 点击率
        /// </summary>
        [JsonPropertyName("ctr")]
        public string Ctr { get; set; } = string.Empty;

        /// <summary>
        /// 平均点击花费
        /// </summary>
        [JsonPropertyName("cpc")]
        public string Cpc { get; set; } = string.Empty;

        /// <summary>
        /// 千次展现花费
        /// </summary>
        [JsonPropertyName("cpm")]
        public string CPM { get; set; } = string.Empty;

        /// <summary>
        /// 成交金额
        /// </summary>
        [JsonPropertyName("gmv")]
        public string GMV { get; set; } = string.Empty;

        /// <summary>
        /// 成交笔数
        /// </summary>
        [JsonPropertyName("orders")]
        public string Orders { get; set; } = string.Empty;

        /// <summary>
        /// 转化率
        /// </summary>
        [JsonPropertyName("cvr")]
        public string CVR { get; set; } = string.Empty;

        /// <summary>
        /// ROI投产比
        /// </summary>
        [JsonPropertyName("roi")]
        public string ROI { get; set; } = string.Empty;

        // 计算属性：利润（不需要序列化）
        [JsonIgnore]
        public string Profit
        {
            get
            {
                // Profit is display text, and an empty Cost or GMV gives "--" instead of a number.
                if (string.IsNullOrEmpty(Cost) || string.IsNullOrEmpty(GMV))
                    return "--";
                
                // The currency sign ¥ and thousands commas are stripped before decimal.TryParse,
                // which uses the current culture; text that still fails to parse, such as "--",
                // gives "--".
                if (!decimal.TryParse(Cost.Replace("¥", "").Replace(",", ""), out decimal cost))
                    return "--";
                if (!decimal.TryParse(GMV.Replace("¥", "").Replace(",", ""), out decimal gmv))
                    return "--";
                
                // For example, Cost "¥1,200.50" and GMV "1,500" parse to 1200.50 and 1500, so the
                // profit is 299.50 and shows as "+299.50". A loss of 50 shows as "-50.00", because
                // F2 on a negative number already carries the minus sign.
                var profit = gmv - cost;
                // Zero is handled before the sign test so it gets no plus sign.
                if (profit == 0) return "0.00";
                return profit > 0 ? $"+{profit:F2}" : profit.ToString("F2");
            }
        }

        // 计算属性：利润数值（用于排序，不需要序列化）
        [JsonIgnore]
        public decimal ProfitValue
        {
            get
            {
                // ProfitValue repeats Profit's parsing but returns a number for sorting. Every
                // case where Profit shows "--" yields 0 here, so such rows sort together with
                // break-even rows.
                if (string.IsNullOrEmpty(Cost) || string.IsNullOrEmpty(GMV))
                    return 0m;
                
                if (!decimal.TryParse(Cost.Replace("¥", "").Replace(",", ""), out decimal cost))
                    return 0m;
                if (!decimal.TryParse(GMV.Replace("¥", "").Replace(",", ""), out decimal gmv))
                    return 0m;
                
                // This is the same difference Profit formats, e.g. 1500 - 1200.50 = 299.50.
                return gmv - cost;
            }
        }

        /// <summary>
        /// 加购数
        /// </summary>
        [JsonPropertyName("cartCount")]
        public string CartCount { get; set; } = string.Empty;

        /// <summary>
        /// 加购率
        /// </summary>
        [JsonPropertyName("cartRate")]
        public string CartRate { get; set; } = string.Empty;

        /// <summary>
        /// 收藏数
        /// </summary>
        [JsonPropertyName("favoriteCount")]
        public string FavoriteCount { get; set; } = string.Empty;

        /// <summary>
        /// 收藏率
        /// </summary>
        [JsonPropertyName("favoriteRate")]
        public string FavoriteRate { get; set; } = string.Empty;

        /// <summary>
        /// 收藏+加购率
        /// </summary>
        [JsonPropertyName("favoriteCartRate")]
        public string FavoriteCartRate { get; set; } = string.Empty;

        /// <summary>
        /// 商品图片URL
        /// </summary>
        [JsonPropertyName("imageUrl")]
        public string ImageUrl { get; set; } = string.Empty;
        
        /// <summary>
        /// The image state below is kept out of JSON. LocalImage holds a WPF BitmapImage and
        /// IsImageLoaded a flag the UI can bind to; both raise PropertyChanged only when the value
        /// actually changes.
        /// </summary>
        [JsonIgnore]
        private bool _isImageLoaded;
        [JsonIgnore]
        private System.Windows.Media.Imaging.BitmapImage? _localImage;
        
        [JsonIgnore]
        public bool IsImageLoaded
        {
            get => _isImageLoaded;
            set
            {
                if (_isImageLoaded != value)
                {
                    _isImageLoaded = value;
                    OnPropertyChanged(nameof(IsImageLoaded));
                }
            }
        }

        [JsonIgnore]
        public System.Windows.Media.Imaging.BitmapImage? LocalImage
        {
            get => _localImage;
            set
            {
                // BitmapImage is compared by reference, so assigning a new image object always
                // notifies, even if it shows the same picture.
                if (_localImage != value)
                {
                    _localImage = value;
                    OnPropertyChanged(nameof(LocalImage));
                }
            }
        }

        /// <summary>
        /// Per-row selection flag, not serialized. This setter does not update
        /// AdUnitTabInfo.SelectedCount, which is a separate value someone else must set.
        /// </summary>
        [JsonIgnore]
        private bool _isSelected;
        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed. The
        /// setters here pass nameof explicitly, so both paths give the same name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// 关联计划信息
    /// </summary>
    public class CampaignInfo
    {
        /// <summary>
        /// 计划ID
        /// </summary>
        public string CampaignId { get; set; } = string.Empty;

        /// <summary>
        /// 计划名称
        /// </summary>
        public string CampaignName { get; set; } = string.Empty;
    }

    /// <summary>
    /// 推广单元Tab信息
    /// </summary>
    public class AdUnitTabInfo : INotifyPropertyChanged
    {
        private DateTime _startDate;
        private DateTime _endDate;
        private bool _isLoading;
        private string _loadingProgress = string.Empty;
        private int _selectedCount;
        private string _filterText = string.Empty;

        // 上次页面的汇总值缓存（用于切换Tab时快速恢复显示）
        private string _summaryImpressions = "--";
        private string _summaryClicks = "--";
        private string _summaryCost = "--";
        private string _summaryGMV = "--";
        private string _summaryROI = "--";
        private string _summaryOrders = "--";
        private string _summaryProfit = "--";
        private string _summaryCartCount = "--";  // 加购数
        private string _summaryCtr = "--";       // 点击率
        private string _summaryCvr = "--";       // 转化率
        private string _summaryCartRate = "--";  // 加购率
        private string _summaryFavoriteCount = "--";  // 收藏数

        /// <summary>
        /// The collections start empty rather than null so callers can add to them at once. The
        /// dates are set through the setters; because the backing fields start at
        /// DateTime.MinValue, each setter raises PropertyChanged, though no handler can be attached
        /// yet.
        /// </summary>
        public AdUnitTabInfo()
        {
            Items = new ObservableCollection<AdUnitData>();
            AllItems = new List<AdUnitData>();
            Campaigns = new List<CampaignInfo>();
            StartDate = DateTime.Today;
            EndDate = DateTime.Today;
        }

        // 计划类型: 1=搜索推广(自定义), 2=全站推广(超级直播), 4=货品运营(货品全站推广)
        public int PlanType { get; set; }

        /// <summary>
        /// This is a plain list, so adding or removing plans raises no notification.
        /// </summary>
        public List<CampaignInfo> Campaigns { get; set; }

        public DateTime StartDate
        {
            get => _startDate;
            set
            {
                if (_startDate != value)
                {
                    _startDate = value;
                    OnPropertyChanged(nameof(StartDate));
                }
            }
        }

        public DateTime EndDate
        {
            get => _endDate;
            set
            {
                if (_endDate != value)
                {
                    _endDate = value;
                    OnPropertyChanged(nameof(EndDate));
                }
            }
        }

        /// <summary>
        /// Items is the observable collection meant for binding, and AllItems is a separate plain
        /// list. Nothing in this class copies rows between them, so whatever fills or filters the
        /// tab must keep the two in step.
        /// </summary>
        public ObservableCollection<AdUnitData> Items { get; set; }

        public List<AdUnitData> AllItems { get; set; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public string LoadingProgress
        {
            get => _loadingProgress;
            set
            {
                if (_loadingProgress != value)
                {
                    _loadingProgress = value;
                    OnPropertyChanged(nameof(LoadingProgress));
                }
            }
        }

        public int SelectedCount
        {
            get => _selectedCount;
            set
            {
                if (_selectedCount != value)
                {
                    _selectedCount = value;
                    OnPropertyChanged(nameof(SelectedCount));
                }
            }
        }

        public string TabId { get; set; } = string.Empty;

        /// <summary>
        /// 筛选文字
        /// </summary>
        public string FilterText
        {
            get => _filterText;
            set
            {
                // A changed value raises PropertyChanged first and then FilterTextChanged, so
                // bound controls already hold the new text when a filter handler runs. An
                // identical value raises neither event.
                if (_filterText != value)
                {
                    _filterText = value;
                    OnPropertyChanged(nameof(FilterText));
                    FilterTextChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// 筛选文字变化事件
        /// </summary>
        public event EventHandler? FilterTextChanged;

        /// <summary>
        /// Tab标题
        /// </summary>
        public string TabTitle { get; set; } = string.Empty;

        #region 汇总值缓存

        /// <summary>
        /// Every summary setter follows the same rule: an ordinal string comparison, and an event
        /// only on a real change. The cached strings start as "--" and change only when a caller
        /// assigns them; nothing here computes them from Items.
        /// </summary>
        public string SummaryImpressions
        {
            get => _summaryImpressions;
            set { if (_summaryImpressions != value) { _summaryImpressions = value; OnPropertyChanged(nameof(SummaryImpressions)); } }
        }

        public string SummaryClicks
        {
            get => _summaryClicks;
            set { if (_summaryClicks != value) { _summaryClicks = value; OnPropertyChanged(nameof(SummaryClicks)); } }
        }

        public string SummaryCost
        {
            get => _summaryCost;
            set { if (_summaryCost != value) { _summaryCost = value; OnPropertyChanged(nameof(SummaryCost)); } }
        }

        public string SummaryGMV
        {
            get => _summaryGMV;
            set { if (_summaryGMV != value) { _summaryGMV = value; OnPropertyChanged(nameof(SummaryGMV)); } }
        }

        public string SummaryROI
        {
            get => _summaryROI;
            set { if (_summaryROI != value) { _summaryROI = value; OnPropertyChanged(nameof(SummaryROI)); } }
        }

        public string SummaryOrders
        {
            get => _summaryOrders;
            set { if (_summaryOrders != value) { _summaryOrders = value; OnPropertyChanged(nameof(SummaryOrders)); } }
        }

        /// <summary>
        /// 利润
        /// </summary>
        public string SummaryProfit
        {
            get => _summaryProfit;
            set { if (_summaryProfit != value) { _summaryProfit = value; OnPropertyChanged(nameof(SummaryProfit)); } }
        }

        /// <summary>
        /// 加购数
        /// </summary>
        public string SummaryCartCount
        {
            get => _summaryCartCount;
            set { if (_summaryCartCount != value) { _summaryCartCount = value; OnPropertyChanged(nameof(SummaryCartCount)); } }
        }

        /// <summary>
        /// 点击率
        /// </summary>
        public string SummaryCtr
        {
            get => _summaryCtr;
            set { if (_summaryCtr != value) { _summaryCtr = value; OnPropertyChanged(nameof(SummaryCtr)); } }
        }

        /// <summary>
        /// 转化率
        /// </summary>
        public string SummaryCvr
        {
            get => _summaryCvr;
            set { if (_summaryCvr != value) { _summaryCvr = value; OnPropertyChanged(nameof(SummaryCvr)); } }
        }

        /// <summary>
        /// 加购率
        /// </summary>
        public string SummaryCartRate
        {
            get => _summaryCartRate;
            set { if (_summaryCartRate != value) { _summaryCartRate = value; OnPropertyChanged(nameof(SummaryCartRate)); } }
        }

        /// <summary>
        /// 收藏数
        /// </summary>
        public string SummaryFavoriteCount
        {
            get => _summaryFavoriteCount;
            set { if (_summaryFavoriteCount != value) { _summaryFavoriteCount = value; OnPropertyChanged(nameof(SummaryFavoriteCount)); } }
        }

        #endregion

        #region 汇总栏水平滚动位置

        private double _summaryHorizontalOffset;

        /// <summary>
        /// 汇总栏当前水平滚动位置（跨标签页同步）
        /// </summary>
        public double SummaryHorizontalOffset
        {
            get => _summaryHorizontalOffset;
            set
            {
                // Changes of 0.1 or less are ignored. For example, going from 120.0 to 120.05
                // keeps 120.0 and raises nothing, while 120.0 to 120.2 is stored and notified.
                // This stops near-identical offsets written back during cross-tab syncing from
                // raising further events.
                if (Math.Abs(_summaryHorizontalOffset - value) > 0.1)
                {
                    _summaryHorizontalOffset = value;
                    OnPropertyChanged(nameof(SummaryHorizontalOffset));
                }
            }
        }

        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// 管理推广单元弹窗事件参数
    /// </summary>
    public class ManageAdUnitsEventArgs : EventArgs
    {
        /// <summary>
        /// 计划类型: 1=搜索推广, 2=全站推广, 4=货品运营
        /// </summary>
        public int PlanType { get; set; }
        /// <summary>
        /// Plans starts as an empty list. StartDate and EndDate stay at DateTime.MinValue unless
        /// they are set.
        /// </summary>
        public List<PlanSelectionInfo> Plans { get; set; } = new();
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// 计划选择信息
    /// </summary>
    public class PlanSelectionInfo
    {
        public string PlanId { get; set; } = string.Empty;
        public string PlanName { get; set; } = string.Empty;
    }

    /// <summary>
    /// 推广单元页面提取结果
    /// </summary>
    public class AdUnitPageExtractResult
    {
        /// <summary>
        /// Debug has no initializer, so it is null when the JSON has no debug key, while Units,
        /// Pagination and Columns start as empty objects when their keys are absent.
        /// </summary>
        [JsonPropertyName("debug")]
        public AdUnitDebugInfo Debug { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("units")]
        public List<AdUnitData> Units { get; set; } = new();

        [JsonPropertyName("pagination")]
        public AdUnitPaginationInfo Pagination { get; set; } = new();

        [JsonPropertyName("columns")]
        public List<ColumnInfo> Columns { get; set; } = new();
    }

    /// <summary>
    /// 分页信息（推广单元专用）
    /// </summary>
    public class AdUnitPaginationInfo
    {
        /// <summary>
        /// The JSON key is "total", but the property is named TotalItems.
        /// </summary>
        [JsonPropertyName("total")]
        public int TotalItems { get; set; }
    }

    /// <summary>
    /// 调试信息
    /// </summary>
    public class AdUnitDebugInfo
    {
        [JsonPropertyName("tableCount")]
        public int TableCount { get; set; }

        /// <summary>
        /// ColumnMap has no initializer and stays null when the JSON does not contain it.
        /// </summary>
        [JsonPropertyName("columnMap")]
        public Dictionary<string, int> ColumnMap { get; set; }

        [JsonPropertyName("totalRows")]
        public int TotalRows { get; set; }

        [JsonPropertyName("imageFoundCount")]
        public int ImageFoundCount { get; set; }
    }
}
