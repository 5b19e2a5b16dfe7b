/*
 * Tests how OperationLogService writes and queries operation logs. Rows written by one instance
 * are found by another, can be filtered by shop, module, keyword and day, and are paged newest
 * first across several shops. Writes land on a background task, so each test calls WaitFor until
 * its shop holds the expected count before it asserts anything. Every test uses a fresh random
 * shop id, so rows from other tests or earlier runs never enter its counts.
 */
using PelneFen.Models;
using PelneFen.Services;
using PelneFen.ViewModels;
using Xunit;

namespace PelneFen.Tests;

public class OperationLogServiceTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own service and shop id.
    /// </summary>
    private readonly OperationLogService _service = new();
    private readonly string _shop = Guid.NewGuid().ToString("N");

    /// <summary>Log and LogBatch write on a background task, so wait until the shop holds the expected rows.</summary>
    private void WaitFor(int count, string? shop = null)
    {
        var filter = new LogFilter { ShopIds = new List<string> { shop ?? _shop } };
        // Polls up to 100 times, 50 ms apart, about five seconds in all, before giving up. The
        // ">=" check lets extra rows pass.
        for (var i = 0; i < 100; i++)
        {
            if (_service.Query(filter).TotalCount >= count) return;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"{count} logs not written");
    }

    private List<OperationLog> Query(LogFilter filter)
    {
        // Overwrites any shop filter the caller set, which keeps results to this test's shop.
        filter.ShopIds = new List<string> { _shop };
        return _service.Query(filter).Items;
    }

    [Fact]
    public void LogWindowListsWhatTheViewsLoggedFilteredByShopAndModule()
    {
        // The views log through their own OperationLogService instance; the window gets another one.
        new OperationLogService().Log(_shop, "店铺A", "推广单元", "删除", "批量删除了 2 个推广单元");
        new OperationLogService().Log(_shop, "店铺A", "标准计划", "暂停", "批量暂停了 1 个计划");
        WaitFor(2);

        // The shop filter lists the shop under its name while the account exists.
        new AccountService().AddAccount(new Account { Id = _shop, TaobaoAccount = "tb_" + _shop, ShopName = "店铺A" });
        // ShopList is built when the view model is created, so the account only has to exist until
        // then.
        var vm = new LogViewModel(_service);
        new AccountService().DeleteAccount(_shop);
        Assert.Contains(vm.ShopList, p => p.Key == _shop && p.Value == "店铺A");
        vm.SelectedShopId = _shop;
        vm.SelectedModuleIndex = 4; // 全部模块, 标准计划, 智能推广, 人群定向, 推广单元
        vm.LoadLogs();

        var log = Assert.Single(vm.LogList);
        Assert.Equal(("店铺A", "推广单元", "删除", "批量删除了 2 个推广单元"), (log.ShopName, log.Module, log.Action, log.DisplayText));
        // One row fills exactly one page.
        Assert.Equal((1, 1), (vm.TotalCount, vm.TotalPages));
    }

    [Fact]
    public void QueryFiltersByShopModuleKeywordAndDay()
    {
        var otherShop = Guid.NewGuid().ToString("N");
        _service.Log(otherShop, "店铺B", "系统", "打开店铺", "打开店铺 店铺B");
        _service.Log(_shop, "店铺A", "概览", "刷新", "手动刷新数据");
        _service.LogBatch(_shop, "店铺A", "智能推广", "新建计划",
            new List<OperationLogService.BatchDetailItem> { new() { ItemId = "1", ItemTitle = "计划1" }, new() { ItemId = "2", ItemTitle = "计划2" } },
            "新建了 2 个计划");
        WaitFor(2);
        WaitFor(1, otherShop);

        // An empty filter is still limited to this shop by Query, so the other shop's row is
        // absent.
        Assert.All(Query(new LogFilter()), l => Assert.Equal("店铺A", l.ShopName));
        var batch = Assert.Single(Query(new LogFilter { Modules = new List<string> { "智能推广" } }));
        // A batch entry's text gains its item count, and the entry has details.
        Assert.Equal(("新建计划", "新建了 2 个计划 (2项)", true), (batch.Action, batch.DisplayText, batch.HasDetails));
        // Details are fetched by shop, batch id and day, and come back in the order they were
        // logged.
        Assert.Equal("2", _service.GetBatchDetails(_shop, batch.BatchId!, DateTime.Today)[1].ItemId);
        Assert.Equal("刷新", Assert.Single(Query(new LogFilter { Keyword = "刷新数据" })).Action);
        // Only this shop's rows are searched, so the other shop's name finds nothing.
        Assert.Empty(Query(new LogFilter { Keyword = "店铺B" }));

        // Days are picked by the daily database file: today's logs are inside today's range only.
        Assert.Equal(2, Query(new LogFilter { StartTime = DateTime.Today, EndTime = DateTime.Now }).Count);
        // A range starting tomorrow or ending yesterday excludes today's rows.
        Assert.Empty(Query(new LogFilter { StartTime = DateTime.Today.AddDays(1) }));
        Assert.Empty(Query(new LogFilter { EndTime = DateTime.Today.AddDays(-1) }));
    }

    [Fact]
    public void QueryPagesNewestFirst()
    {
        for (var i = 1; i <= 5; i++)
        {
            _service.Log(_shop, "店铺A", "系统", "操作", $"第{i}条");
            WaitFor(i); // one at a time, so the timestamps follow i
        }

        var (page2, total) = _service.Query(new LogFilter { ShopIds = new List<string> { _shop }, PageIndex = 2, PageSize = 2 });
        Assert.Equal(5, total);
        // Newest first at two per page: page 1 holds 5 and 4, page 2 holds 3 and 2, and page 3
        // holds only 1.
        Assert.Equal(new[] { "第3条", "第2条" }, page2.Select(l => l.Summary));
        Assert.Equal("第1条", Assert.Single(Query(new LogFilter { PageIndex = 3, PageSize = 2 })).Summary);
    }

    [Fact]
    public void PagesSpanTheFilesOfSeveralShopsWithoutLosingRows()
    {
        var otherShop = Guid.NewGuid().ToString("N");
        for (var i = 1; i <= 3; i++) _service.Log(_shop, "店铺A", "系统", "操作", $"A{i}");
        for (var i = 1; i <= 3; i++) _service.Log(otherShop, "店铺B", "系统", "操作", $"B{i}");
        WaitFor(3);
        WaitFor(3, otherShop);

        var seen = new List<string>();
        for (var page = 1; page <= 3; page++)
        {
            var (items, total) = _service.Query(new LogFilter { ShopIds = new List<string> { _shop, otherShop }, PageIndex = page, PageSize = 2 });
            Assert.Equal(6, total); // a full page still counts the other files and shops
            seen.AddRange(items.Select(l => l.Summary));
        }
        // The rows are sorted before comparing because the two shops' rows may interleave by time.
        // The check is that three pages of two return all six rows, each exactly once.
        Assert.Equal(new[] { "A1", "A2", "A3", "B1", "B2", "B3" }, seen.OrderBy(x => x));
    }
}
