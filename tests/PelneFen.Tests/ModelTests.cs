/*
 * Tests the plan, overview and script models: their JSON form, their computed display text and
 * their change notifications. The scraped page JSON is parsed into PageExtractResult and
 * round-tripped the way the plan cache does it. PlanData's profit and launch-day columns and
 * OverviewData's cards are traced from raw figures to text, and that text is parsed back with
 * ParseCard, the home view's totals rule. The script tests go through AutoOptimizeService, which
 * saves to Config/autoscripts.json under the app folder, so each test gives its scripts unique
 * names and deletes them at the end. The overview tests pin the current culture to invariant and
 * restore it in finally, which fixes the separators and decimal points.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using CefSharp.Wpf;
using PelneFen.Models;
using PelneFen.Services;
using Xunit;

namespace PelneFen.Tests;

public class ModelTests
{
    /// <summary>One plan row as PlanDataService's page script builds it, inside the script's full result.</summary>
    private const string ScrapedPage = """
        {"plans":[{"planId":"1001","planName":"春季上新","planType":"smart","planTypeDisplay":"智能出价：投入产出比7",
          "status":"启动","budget":"300.00","timeDiscount":"100%","launchDate":"2026-04-07 ~ 2099-08-27",
          "impressions":"12,345","clicks":"400","cost":"¥1,200.50","roi":"1.25","ctr":"3.24%","cartRate":"3.00%",
          "orders":"8","cpc":"3.00","gmv":"1500","cvr":"2.00%","cartCount":"12","favoriteCount":"5",
          "shopFavoriteCount":"2","totalFavorite":"7","favoriteCost":"24.00","campaignId":"1001","cpm":"97.25",
          "grabSuccessRate":"88.00%","groupName":"默认组"}],
         "pagination":{"total":1},"summary":{"impressions":"12,345","clicks":"400","cost":"1,200.50"},
         "columns":[{"title":"状态","index":1},{"title":"计划","index":2}],
         "debug":{"columnMap":{"状态":1,"计划":2},"totalRows":3,"firstRowCells":[{"index":0,"text":"x"}],"plansExtracted":1}}
        """;

    [Fact]
    public void ScrapedPlansParseAndRoundTripThroughThePlanCacheUnderTheSameNames()
    {
        // The debug block and columns in the script's result parse alongside the plans, and the
        // pagination total lands in TotalItems.
        var page = JsonSerializer.Deserialize<PageExtractResult>(ScrapedPage)!;
        var plan = Assert.Single(page.Plans!);
        Assert.Equal(("1001", "1001", "春季上新", "默认组"), (plan.PlanId, plan.CampaignId, plan.PlanName, plan.GroupName));
        Assert.Equal(("smart", "智能出价：投入产出比7", "启动"), (plan.PlanType, plan.PlanTypeDisplay, plan.Status));
        Assert.Equal(("¥1,200.50", "1500", "97.25", "88.00%", "24.00"), (plan.Cost, plan.GMV, plan.CPM, plan.GrabSuccessRate, plan.FavoriteCost));
        Assert.Equal(1, page.Pagination.TotalItems);
        Assert.Equal(2, page.Columns.Count);

        // The plan cache writes the list with default (case-sensitive) naming and reads it back the same way.
        var json = JsonSerializer.Serialize(page.Plans, new JsonSerializerOptions { WriteIndented = true });
        // The camel-case names appear even under default, case-sensitive options, so the model
        // itself must name them that way.
        foreach (var name in new[] { "planId", "campaignId", "planTypeDisplay", "launchDate", "gmv", "cpm", "grabSuccessRate", "shopFavoriteCount" })
            Assert.Contains($"\"{name}\"", json);
        // Computed and UI-state properties stay out of the file. The check ignores case, so no
        // spelling of them slips through.
        foreach (var name in new[] { "Profit", "LaunchDays", "AdUnitCount", "IsLoadingAdUnitCount" })
            Assert.DoesNotContain(name, json, StringComparison.OrdinalIgnoreCase);

        var back = Assert.Single(JsonSerializer.Deserialize<List<PlanData>>(json)!);
        // Comparing the two serialised forms checks every saved field at once.
        Assert.Equal(JsonSerializer.Serialize(plan), JsonSerializer.Serialize(back));
        // Profit is not saved; it is worked out again from the restored Cost and GMV.
        Assert.Equal(plan.Profit, back.Profit);
    }

    [Fact]
    public void ProfitAndLaunchDaysAreComputedFromTheDisplayStrings()
    {
        // Profit is GMV minus Cost after stripping ¥ and thousands commas: 1500 − 1200.50 =
        // 299.50, shown with a plus sign.
        Assert.Equal(("+299.50", 299.50m), Profit("¥1,200.50", "1500"));
        Assert.Equal(("-50.00", -50m), Profit("150", "100.00"));
        // A result of exactly zero shows no sign.
        Assert.Equal(("0.00", 0m), Profit("80", "80"));
        // A missing or unparsable figure shows "--" and sorts as zero.
        Assert.Equal(("--", 0m), Profit("", "100"));
        Assert.Equal(("--", 0m), Profit("12.00", "--"));

        // Launch days count inclusively from the date before " ~ " to today: two days ago gives 3,
        // and today gives 1.
        var twoDaysAgo = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd");
        Assert.Equal("3", new PlanData { LaunchDate = $"{twoDaysAgo} ~ 2099-12-31" }.LaunchDays);
        Assert.Equal("1", new PlanData { LaunchDate = DateTime.Today.ToString("yyyy-MM-dd") }.LaunchDays);
        // A start date in the future, a missing date and text that is not a date all give "--".
        Assert.Equal("--", new PlanData { LaunchDate = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + " ~ 2099-12-31" }.LaunchDays);
        Assert.Equal("--", new PlanData().LaunchDays);
        Assert.Equal("--", new PlanData { LaunchDate = "不限" }.LaunchDays);

        // Returns both the shown text and the decimal value used for sorting.
        static (string, decimal) Profit(string cost, string gmv)
        {
            var p = new PlanData { Cost = cost, GMV = gmv };
            return (p.Profit, p.ProfitValue);
        }
    }

    [Fact]
    public void StatusAndAdUnitCountChangesInPlaceReachTheBoundCells()
    {
        // The plan starts with the same status that is set again later, so that later set changes
        // nothing.
        var plan = new PlanData { Status = "启动" };
        var raised = new List<string?>();
        ((INotifyPropertyChanged)plan).PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Before any load, the count shows the prompt text rather than zero.
        Assert.Equal("点击获取", plan.AdUnitCountDisplay);

        // Setting the loading flag alone is enough to change AdUnitCountDisplay and announce the
        // change.
        plan.IsLoadingAdUnitCount = true;
        Assert.Equal("加载中...", plan.AdUnitCountDisplay);
        Assert.Contains(nameof(PlanData.AdUnitCountDisplay), raised);

        raised.Clear();
        // Each of these three setters raises a change for AdUnitCountDisplay as well as for
        // itself, which gives three.
        plan.AdUnitCount = 7;
        plan.IsAdUnitCountLoaded = true;
        plan.IsLoadingAdUnitCount = false;
        Assert.Equal("7", plan.AdUnitCountDisplay);
        Assert.Equal(3, raised.Count(n => n == nameof(PlanData.AdUnitCountDisplay)));

        // A loaded count of zero is a real count, not the prompt.
        plan.AdUnitCount = 0;
        Assert.Equal("0", plan.AdUnitCountDisplay);

        raised.Clear();
        // Setting the status it already has raises nothing; a real change raises Status alone.
        plan.Status = "启动";
        Assert.Empty(raised);
        plan.Status = "暂停";
        Assert.Equal(new[] { nameof(PlanData.Status) }, raised);
    }

    [Fact]
    public async Task OverviewFromTheReportApiFormatsEveryCardInTheFormTheHomeTotalsParseBack()
    {
        var culture = CultureInfo.CurrentCulture;
        // Formatting follows the current culture, so it is pinned to invariant here and restored
        // in finally.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var accountId = Guid.NewGuid().ToString("N");
            // The report call needs the account's csrf and login point from GlobalTokenService, so
            // they are registered first under a fresh account id.
            GlobalTokenService.Instance.UpdateToken(accountId, "csrf-1", "lp-1");
            // The report query answers one row of figures, the balance query answers the balance,
            // and any other script gets null.
            var browser = new ChromiumWebBrowser
            {
                ScriptAnswer = script =>
                    script.Contains("report/query.json")
                        ? """{"info":{"ok":true},"data":{"list":[{"adPv":12345,"click":400,"charge":600.5,"ctr":0.0324,"alipayInshopAmt":1500,"alipayInshopNum":8,"cvr":0.02,"cartInshopNum":12,"itemColInshopNum":5,"shopColDirNum":2,"colNum":1}]}}"""
                    : script.Contains("searchBalance.json")
                        ? """{"info":{"ok":true},"data":{"balance":123456}}"""
                        : null
            };

            var data = await new OverviewApiService().GetOverviewAsync(accountId, browser);

            Assert.NotNull(data);
            // Profit is sales minus cost: 1500 − 600.5 = 899.50.
            Assert.Equal(899.50m, data!.PromotionProfit);
            Assert.Equal(5m, data.FavoriteCartRate); // (8 favourites + 12 carts) / 400 clicks
            // The balance of 123456 shows as ¥1,234.56, that is, divided by 100. ROI is 1500 /
            // 600.5 ≈ 2.498, shown as 2.50. The ctr of 0.0324 and cvr of 0.02 become 3.24% and
            // 2.00%.
            Assert.Equal(
                new[] { "¥1,234.56", "¥600.50", "¥1,500.00", "¥899.50", "12,345", "400", "12", "8", "3.24%", "8", "5.00%", "2.00%", "2.50" },
                new[] { data.FormattedAccountBalance, data.FormattedCost, data.FormattedPromotionSales, data.FormattedPromotionProfit,
                        data.FormattedImpressions, data.FormattedClicks, data.FormattedCartCount, data.FormattedTransactionCount,
                        data.FormattedCtr, data.FormattedFavoriteCount, data.FormattedFavoriteCartRate, data.FormattedConversionRate,
                        data.FormattedROI });

            // Each card parses back to its figure once ¥, commas and % are stripped.
            Assert.Equal(1234.56m, ParseCard(data.FormattedAccountBalance));
            Assert.Equal(12345m, ParseCard(data.FormattedImpressions));
            Assert.Equal(3.24m, ParseCard(data.FormattedCtr));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void EmptyOverviewFiguresShowPlaceholdersThatTheTotalsSkip()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // Only cost and sales are set, so every other figure stays unset.
            var data = new OverviewData { Cost = 112.5m, PromotionSales = 100m, CachedAt = DateTime.Now };
            // The derived fields are filled in only by this call.
            data.CalculateDerivedFields();

            // A loss keeps its sign and still parses back.
            Assert.Equal("¥-12.50", data.FormattedPromotionProfit);
            // Sales minus cost is 100 − 112.5 = −12.50.
            Assert.Equal(-12.50m, ParseCard(data.FormattedPromotionProfit));
            Assert.Equal(0m, data.FavoriteCartRate); // no clicks, no division

            // Unset figures show placeholders, which ParseCard turns into null, so the totals skip
            // them instead of adding zero.
            foreach (var text in new[] { data.FormattedAccountBalance, data.FormattedImpressions, data.FormattedClicks,
                                         data.FormattedCtr, data.FormattedFavoriteCartRate, data.FormattedConversionRate, data.FormattedROI })
            {
                Assert.Contains(text, new[] { "--", "¥--" });
                Assert.Null(ParseCard(text));
            }

            // A CachedAt of now shows the just-now text. Three minutes and five seconds ago shows
            // whole minutes only, 3.
            Assert.Equal("刚刚", data.CacheAgeText);
            data.CachedAt = DateTime.Now.AddMinutes(-3).AddSeconds(-5);
            Assert.Equal("3分钟前", data.CacheAgeText);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ScriptEnumsAreSavedAsNumbersInTheirFileOrderAndLoadBack()
    {
        // All three enums get non-default values, so their saved numbers can be told apart from
        // the defaults.
        var counted = new AutoOptimizeScript
        {
            Name = "测试-" + Guid.NewGuid().ToString("N"),
            ConditionLogic = ConditionLogic.Count,
            ActionType = OptimizeActionType.Delete,
            ScheduleType = ScheduleType.Interval
        };
        var byDefault = new AutoOptimizeScript { Name = "测试-默认" };
        var service = new AutoOptimizeService();
        // AddScript saves at once, since the file is read straight afterwards.
        service.AddScript(counted);
        service.AddScript(byDefault);

        // The file is a JSON array of scripts, indexed here by Id.
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "autoscripts.json");
        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
        {
            var saved = doc.RootElement.EnumerateArray().ToDictionary(e => e.GetProperty("Id").GetString()!);
            var c = saved[counted.Id];
            // Count saves as 3, Delete as 1 and Interval as 2, following each enum's declaration
            // order.
            Assert.Equal((3, 1, 2), (c.GetProperty("ConditionLogic").GetInt32(), c.GetProperty("ActionType").GetInt32(), c.GetProperty("ScheduleType").GetInt32()));
            var d = saved[byDefault.Id];
            // New scripts default to And (0), Pause (0) and Daily (0).
            Assert.Equal((0, 0, 0), (d.GetProperty("ConditionLogic").GetInt32(), d.GetProperty("ActionType").GetInt32(), d.GetProperty("ScheduleType").GetInt32()));
        }

        // A new service loads from the file, so this checks that the saved numbers map back to the
        // same values.
        var loaded = new AutoOptimizeService().GetScriptById(counted.Id)!;
        Assert.Equal((ConditionLogic.Count, OptimizeActionType.Delete, ScheduleType.Interval), (loaded.ConditionLogic, loaded.ActionType, loaded.ScheduleType));
        Assert.Equal(ConditionLogic.And, new AutoOptimizeService().GetScriptById(byDefault.Id)!.ConditionLogic);

        // Removes the test's scripts from the shared file.
        service.DeleteScript(counted.Id);
        service.DeleteScript(byDefault.Id);
    }

    [Fact]
    public void AddedAndEditedScriptsCarryTheNextRunTimeTheSchedulerWaitsFor()
    {
        var service = new AutoOptimizeService();
        var script = new AutoOptimizeScript { Name = "测试-" + Guid.NewGuid().ToString("N"), ExecutionTime = "23:59" };
        service.AddScript(script);
        // Adding a script sets NextRunTime to what CalculateNextRunTime returns.
        Assert.Equal(script.CalculateNextRunTime(), service.GetScriptById(script.Id)!.NextRunTime);

        // The edit dialog hands back the same object with a new time: the run time follows it.
        script.ExecutionTime = "0:30";
        // UpdateScript recomputes NextRunTime from the new ExecutionTime, so "0:30" gives a time
        // of day of 00:30.
        service.UpdateScript(script);
        Assert.Equal(new TimeSpan(0, 30, 0), service.GetScriptById(script.Id)!.NextRunTime!.Value.TimeOfDay);

        service.DeleteScript(script.Id);
    }

    /// <summary>The home totals' parse rule (MainViewModel.TryParseValue): strips ¥ , 元 % and skips placeholders.</summary>
    private static decimal? ParseCard(string value)
    {
        // Placeholders and empty text return null, so the caller leaves them out of its sums.
        if (string.IsNullOrEmpty(value) || value == "--" || value == "¥--") return null;
        // Example: "¥1,234.56" becomes "1234.56" and parses to 1234.56, and "3.24%" gives 3.24.
        // Parsing uses the current culture, and text that still fails to parse gives null.
        return decimal.TryParse(value.Replace("¥", "").Replace(",", "").Replace("元", "").Replace("%", "").Trim(), out var v) ? v : null;
    }
}
