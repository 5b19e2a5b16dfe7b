/*
 * Adds keywords to a list of ad units one at a time through a browser-hosted API, using either a
 * fixed manual list or words suggested per material and keyword type. ExecuteAsync hands each unit
 * to ProcessUnitAsync, which picks the words, builds (material, adgroup, word) tuples and sends
 * them in one BidwordService batch call, then tallies each unit's result into the batch totals.
 * Suggested words come from GetSystemKeywordsAsync, which checks an LRU KeywordCache held by the
 * service instance before calling KeywordSuggestService, so later runs on the same instance reuse
 * earlier suggestions until ClearCache is called.
 */
using System.Collections.Concurrent;

namespace PelneFen.Services;

/// <summary>
/// 批量添加关键词服务 - 性能优化版
/// </summary>
public class BatchAddKeywordsService
{
    /// <summary>
    /// 关键词缓存：MaterialId -> KeywordType -> List<KeywordData>
    /// </summary>
    private readonly KeywordCache _keywordCache = new();

    /// <summary>
    /// 批量添加关键词到多个推广单元
    /// </summary>
    public async Task<BatchKeywordsResult> ExecuteAsync(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser,
        List<AdUnitInfo> adUnits,
        BatchKeywordsConfig config,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // TotalUnits is fixed before any work, so if the loop stops early, SuccessUnits plus
        // FailedUnits is smaller than it.
        var result = new BatchKeywordsResult { TotalUnits = adUnits.Count };

        try
        {
            foreach (var unit in adUnits)
            {
                // Cancellation is checked only between units; a unit already running gets the
                // token and may end as a failed unit instead.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Message = "用户取消操作";
                    break;
                }

                progress?.Report($"正在处理推广单元: {unit.CampaignName}");

                var unitResult = await ProcessUnitAsync(
                    accountId, browser, unit, config, cancellationToken);

                result.UnitResults.Add(unitResult);

                // A successful unit adds only its AddedCount, and TotalKeywordsFailed grows only
                // from units that failed as a whole.
                if (unitResult.Success)
                {
                    result.SuccessUnits++;
                    result.TotalKeywordsAdded += unitResult.AddedCount;
                }
                else
                {
                    result.FailedUnits++;
                    result.TotalKeywordsFailed += unitResult.FailedCount;
                }

                // 速率控制 - 每个推广单元处理后短暂延时
                await Task.Delay(300, cancellationToken);
            }

            // With an empty adUnits list no unit fails, so the batch counts as successful with
            // zero keywords added.
            result.Success = result.FailedUnits == 0;
            result.Message = $"完成：成功 {result.SuccessUnits} 个单元，添加 {result.TotalKeywordsAdded} 个关键词";
        }
        catch (OperationCanceledException)
        {
            // Reached when the delay between units is cancelled; Success stays false and the
            // counts already tallied are kept.
            result.Message = "用户取消操作";
        }
        catch (Exception ex)
        {
            // Errors inside a unit are caught by ProcessUnitAsync, so this catch only sees
            // failures in the loop itself, such as a throwing progress handler.
            result.Message = $"执行失败: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// 处理单个推广单元的关键词添加
    /// </summary>
    private async Task<UnitKeywordResult> ProcessUnitAsync(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser,
        AdUnitInfo unit,
        BatchKeywordsConfig config,
        CancellationToken cancellationToken)
    {
        // The identifying fields are copied first, so even a unit that throws early returns a
        // result that names it.
        var result = new UnitKeywordResult
        {
            CampaignId = unit.CampaignId,
            CampaignName = unit.CampaignName,
            AdgroupId = unit.AdgroupId,
            MaterialId = unit.MaterialId
        };

        try
        {
            List<string> keywords;

            // Manual words are taken in list order up to KeywordCount and are not deduplicated,
            // unlike suggested words.
            if (config.UseSystemRecommend)
            {
                // 使用系统推词
                keywords = await GetSystemKeywordsAsync(
                    accountId, browser, unit.MaterialId, unit.CampaignId,
                    config.KeywordTypes, config.KeywordCount, cancellationToken);
            }
            else
            {
                // 使用手动输入的关键词
                keywords = config.ManualKeywords.Take(config.KeywordCount).ToList();
            }

            // An empty list counts as success with zero counts and raises SuccessUnits; for
            // example, a KeywordCount of 0 makes Take return nothing and lands here.
            if (keywords.Count == 0)
            {
                result.Success = true;
                result.Message = "没有可添加的关键词";
                return result;
            }

            // 构建关键词列表 (MaterialId, AdgroupId, Word)
            var keywordTuples = keywords.Select(k => (
                unit.MaterialId,
                long.Parse(unit.AdgroupId),
                k
            )).ToList();

            // 调用添加关键词API
            var addResult = await BidwordService.AddKeywordsBatchAsync(
                accountId, browser,
                unit.CampaignId,
                keywordTuples,
                config.PlanType == 2 ? null : config.BidPrice,
                config.MatchScope,
                null,
                cancellationToken);

            // The bid sent is null when PlanType is 2 and BidPrice otherwise. FailedCount is
            // derived rather than reported: 200 words sent with 180 added gives 20. A non-numeric
            // AdgroupId makes long.Parse throw before the call and ends in the catch below.
            result.Success = addResult.Success;
            result.AddedCount = addResult.AddedCount;
            result.FailedCount = keywords.Count - addResult.AddedCount;
            result.Message = addResult.Message;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation during a fetch or delay, becomes a failed unit
            // whose AddedCount and FailedCount stay 0.
            result.Success = false;
            result.Message = $"处理失败: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// 获取系统推荐的关键词（使用本地缓存）
    /// </summary>
    private async Task<List<string>> GetSystemKeywordsAsync(
        string accountId,
        CefSharp.Wpf.ChromiumWebBrowser browser,
        long materialId,
        string campaignId,
        List<KeywordSuggestService.KeywordType> keywordTypes,
        int maxCount,
        CancellationToken cancellationToken)
    {
        // Words are gathered in the order of keywordTypes, so earlier types fill the quota first.
        var allKeywords = new List<string>();
        var keywordService = new KeywordSuggestService();

        foreach (var type in keywordTypes)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // Once the quota is met, later types are neither fetched nor delayed.
            if (allKeywords.Count >= maxCount)
                break;

            // 先检查缓存
            if (_keywordCache.TryGet(materialId, type, out var cachedKeywords))
            {
                // The cache is keyed only by material and type, so another campaign or account
                // with the same material reuses the stored words. No delay follows a hit.
                var cachedNeeded = cachedKeywords
                    .Select(k => k.Word)
                    .Take(maxCount - allKeywords.Count);
                allKeywords.AddRange(cachedNeeded);
                continue;
            }

            // 从API获取
            var fetchResult = await keywordService.GetKeywordsAsync(
                accountId, browser, materialId, campaignId, type);

            // Failed or empty fetches are not cached, so the next call for that material and type
            // asks the API again; the delay below still runs.
            if (fetchResult.Success && fetchResult.Keywords.Count > 0)
            {
                // 存入缓存
                _keywordCache.Add(materialId, type, fetchResult.Keywords);

                var needed = fetchResult.Keywords
                    .Select(k => k.Word)
                    .Take(maxCount - allKeywords.Count);
                allKeywords.AddRange(needed);
            }

            // 仅在API调用后添加延时（缓存命中不需要延时）
            await Task.Delay(300, cancellationToken);
        }

        // Duplicates are removed only here, after each type's share was computed on the raw count,
        // so the result can fall short of maxCount. For example, with maxCount 200, type A yields
        // 150 words and type B yields 50, of which 10 already came from A, giving 190.
        return allKeywords.Distinct().Take(maxCount).ToList();
    }

    /// <summary>
    /// 清除缓存（用于刷新时）
    /// </summary>
    public void ClearCache()
    {
        // This empties the cache shared by all later ExecuteAsync calls on this instance.
        _keywordCache.Clear();
    }

    #region 内部类

    /// <summary>
    /// 批量添加关键词配置
    /// </summary>
    public class BatchKeywordsConfig
    {
        /// <summary>
        /// 是否使用系统推词（false=手动输入）
        /// </summary>
        public bool UseSystemRecommend { get; set; } = true;

        /// <summary>
        /// 系统推词类型
        /// </summary>
        public List<KeywordSuggestService.KeywordType> KeywordTypes { get; set; } = new();

        /// <summary>
        /// 手动输入的关键词
        /// </summary>
        public List<string> ManualKeywords { get; set; } = new();

        /// <summary>
        /// 每个单元添加的关键词数量
        /// </summary>
        public int KeywordCount { get; set; } = 200;

        /// <summary>
        /// 关键词出价
        /// </summary>
        public double? BidPrice { get; set; } = 0.05;

        /// <summary>
        /// 匹配方式：1宽泛 3精准 4中心 5广泛
        /// </summary>
        public int MatchScope { get; set; } = 4;

        /// <summary>
        /// 计划类型：1标准 2托管 4Offer
        /// </summary>
        public int PlanType { get; set; } = 1;
    }

    /// <summary>
    /// 推广单元信息
    /// </summary>
    public class AdUnitInfo
    {
        /// <summary>
        /// 计划ID (PlanId)
        /// </summary>
        public string CampaignId { get; set; } = string.Empty;

        /// <summary>
        /// 计划名称
        /// </summary>
        public string CampaignName { get; set; } = string.Empty;

        /// <summary>
        /// 推广单元ID (AdgroupId)
        /// </summary>
        public string AdgroupId { get; set; } = string.Empty;

        /// <summary>
        /// 物料ID
        /// </summary>
        public long MaterialId { get; set; }

        /// <summary>
        /// 商品名称（可选，用于显示）
        /// </summary>
        public string ProductName { get; set; } = string.Empty;
    }

    /// <summary>
    /// 批量添加关键词结果
    /// </summary>
    public class BatchKeywordsResult
    {
        /// <summary>
        /// Success is true only when no unit failed, including when there are no units.
        /// </summary>
        public bool Success { get; set; }
        public int TotalUnits { get; set; }
        public int SuccessUnits { get; set; }
        public int FailedUnits { get; set; }
        public int TotalKeywordsAdded { get; set; }
        public int TotalKeywordsFailed { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<UnitKeywordResult> UnitResults { get; set; } = new();
    }

    /// <summary>
    /// 单个推广单元的关键词结果
    /// </summary>
    public class UnitKeywordResult
    {
        /// <summary>
        /// Holds one AdUnitInfo's identity plus its outcome.
        /// </summary>
        public string CampaignId { get; set; } = string.Empty;
        public string CampaignName { get; set; } = string.Empty;
        public string AdgroupId { get; set; } = string.Empty;
        public long MaterialId { get; set; }
        public bool Success { get; set; }
        public int AddedCount { get; set; }
        public int FailedCount { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 关键词缓存 - LRU策略
    /// </summary>
    public class KeywordCache
    {
        /// <summary>
        /// This is the upper bound on entries; reaching it makes the next new key evict the least
        /// recently used one.
        /// </summary>
        private readonly int _maxSize;
        /// <summary>
        /// Maps each (material, type) key to its node in _lruList, so lookups and moves take
        /// constant time. Each node also carries its key, so eviction can delete the dictionary
        /// entry.
        /// </summary>
        private readonly Dictionary<(long materialId, KeywordSuggestService.KeywordType type), LinkedListNode<((long materialId, KeywordSuggestService.KeywordType type) key, List<KeywordSuggestService.KeywordData> keywords)>> _cache;
        /// <summary>
        /// Entries run from most recently used at the head to least recently used at the tail, and
        /// the list must hold exactly the entries in _cache.
        /// </summary>
        private readonly LinkedList<((long materialId, KeywordSuggestService.KeywordType type) key, List<KeywordSuggestService.KeywordData> keywords)> _lruList;

        /// <summary>
        /// With maxSize 0 or less, each new key evicts the tail first, so the cache holds at most
        /// one entry.
        /// </summary>
        public KeywordCache(int maxSize = 500)
        {
            _maxSize = maxSize;
            _cache = new Dictionary<(long, KeywordSuggestService.KeywordType), LinkedListNode<((long, KeywordSuggestService.KeywordType), List<KeywordSuggestService.KeywordData>)>>();
            _lruList = new LinkedList<((long, KeywordSuggestService.KeywordType), List<KeywordSuggestService.KeywordData>)>();
        }

        public bool TryGet(long materialId, KeywordSuggestService.KeywordType keywordType, out List<KeywordSuggestService.KeywordData> keywords)
        {
            // keywords is null whenever false is returned, even though the signature does not mark
            // it nullable.
            keywords = null;
            var key = (materialId, keywordType);

            // A hit counts as a use, so its node is relinked at the head and protected from the
            // next eviction.
            if (_cache.TryGetValue(key, out var node))
            {
                // 移到队头
                _lruList.Remove(node);
                _lruList.AddFirst(node);
                keywords = node.Value.keywords;
                return true;
            }
            return false;
        }

        public void Add(long materialId, KeywordSuggestService.KeywordType keywordType, List<KeywordSuggestService.KeywordData> keywords)
        {
            var key = (materialId, keywordType);

            // 如果已存在，先移除旧值
            if (_cache.ContainsKey(key))
            {
                // Replacing an existing key reuses its node and never evicts, so the count is
                // unchanged.
                var oldNode = _cache[key];
                _lruList.Remove(oldNode);
                oldNode.Value = (key, keywords);
                _lruList.AddFirst(oldNode);
                return;
            }

            // 如果超出容量，移除最久未使用的元素
            if (_cache.Count >= _maxSize)
            {
                // Eviction runs before insertion, so at maxSize 500 the 501st distinct key removes
                // the tail and the count stays at 500.
                var last = _lruList.Last;
                if (last != null)
                {
                    _cache.Remove(last.Value.key);
                    _lruList.RemoveLast();
                }
            }

            // 添加新元素
            var newNode = _lruList.AddFirst((key, keywords));
            // The list node and the dictionary entry are written together to keep the two
            // structures in step.
            _cache[key] = newNode;
        }

        public void Clear()
        {
            _cache.Clear();
            _lruList.Clear();
        }

        /// <summary>
        /// Returns the current entry count and the configured limit.
        /// </summary>
        public (int count, int maxSize) GetStats() => (_cache.Count, _maxSize);
    }

    #endregion
}
