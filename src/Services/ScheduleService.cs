/*
 * Runs enabled auto-optimize scripts on schedule: a System.Timers.Timer ticks every minute,
 * fetches the enabled scripts, and starts each one whose NextRunTime falls in the last minute,
 * without awaiting it. Timer runs and manual runs both go through ScriptExecutionService, record
 * the outcome with UpdateExecutionRecord and raise ScriptExecuted. A set of running script ids
 * guarded by one lock keeps a script from running twice at once. Nothing is scheduled until Start
 * is called.
 */
using PelneFen.Models;

namespace PelneFen.Services;

public class ScheduleService : IDisposable
{
    private readonly AutoOptimizeService _autoOptimizeService;
    private readonly ScriptExecutionService _executionService;
    private readonly System.Timers.Timer _timer;
    private readonly object _lock = new();
    /// <summary>
    /// Ids of scripts currently executing from either path; every read and write is done under
    /// _lock.
    /// </summary>
    private readonly HashSet<string> _runningScripts = new();
    private bool _disposed;

    public event EventHandler<ScriptExecutionEventArgs>? ScriptExecuted;
    public event EventHandler<ScriptExecutionEventArgs>? ScriptStarted;

    public ScheduleService()
    {
        _autoOptimizeService = new AutoOptimizeService();
        _executionService = new ScriptExecutionService();
        // A 60000 ms interval, the one-minute tick that ShouldExecute's window is sized to.
        // Elapsed runs on thread-pool threads, so ticks can overlap running scripts.
        _timer = new System.Timers.Timer(60000);
        _timer.Elapsed += Timer_Elapsed;
        
        InitializeNextRunTimes();
    }

    /// <summary>
    /// Primes NextRunTime from each enabled script's CalculateNextRunTime; a script whose
    /// NextRunTime is null is never started by the timer.
    /// </summary>
    private void InitializeNextRunTimes()
    {
        var scripts = _autoOptimizeService.GetEnabledScripts();
        foreach (var script in scripts)
        {
            script.NextRunTime = script.CalculateNextRunTime();
        }
    }

    public void Start()
    {
        _timer.Start();
        Console.WriteLine("[ScheduleService] 调度服务已启动");
    }

    public void Stop()
    {
        _timer.Stop();
        Console.WriteLine("[ScheduleService] 调度服务已停止");
    }

    public bool IsRunning => _timer.Enabled;

    /// <summary>
    /// async void matches the Elapsed delegate. The catch keeps exceptions from escaping, since an
    /// unhandled one from an async void handler would surface on the thread pool.
    /// </summary>
    private async void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            await CheckAndExecuteScriptsAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleService] 调度检查异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Scripts are started fire-and-forget, so one tick can launch several at once and returns
    /// without waiting for any of them.
    /// </summary>
    private async Task CheckAndExecuteScriptsAsync()
    {
        var scripts = _autoOptimizeService.GetEnabledScripts();
        var now = DateTime.Now;

        foreach (var script in scripts)
        {
            if (ShouldExecute(script, now))
            {
                _ = ExecuteScriptAsync(script);
            }
        }
    }

    /// <summary>
    /// The running check here is only a quick skip, because ExecuteScriptAsync repeats it under the
    /// lock when claiming the id. For example, with NextRunTime 10:00:00, a tick at 10:00:40 gives
    /// diff of about −0.67 and runs, while a tick at exactly 10:01:00 gives −1 and does not.
    /// </summary>
    internal bool ShouldExecute(AutoOptimizeScript script, DateTime now)
    {
        lock (_lock)
        {
            if (_runningScripts.Contains(script.Id))
            {
                return false;
            }
        }

        if (!script.NextRunTime.HasValue)
        {
            return false;
        }

        var diff = (script.NextRunTime.Value - now).TotalMinutes;
        // The timer fires every 60 seconds, so exactly one tick falls in the minute from
        // NextRunTime on; the run then moves NextRunTime past now, so the same time never matches
        // again.
        return diff <= 0 && diff > -1;
    }

    /// <summary>
    /// Claims the id under the lock before any work, so a timer run and a manual run of the same
    /// script cannot overlap; the finally releases the id on every exit.
    /// </summary>
    private async Task ExecuteScriptAsync(AutoOptimizeScript script)
    {
        lock (_lock)
        {
            if (_runningScripts.Contains(script.Id))
            {
                return;
            }
            _runningScripts.Add(script.Id);
        }

        try
        {
            // Only timer-driven runs raise ScriptStarted, and it is raised before the first await,
            // on the tick's thread.
            ScriptStarted?.Invoke(this, new ScriptExecutionEventArgs
            {
                Script = script,
                StartTime = DateTime.Now
            });

            Console.WriteLine($"[ScheduleService] 开始执行脚本: {script.Name}");

            var result = await _executionService.ExecuteAsync(script);

            _autoOptimizeService.UpdateExecutionRecord(script.Id, result.Success, result.ErrorMessage);

            ScriptExecuted?.Invoke(this, new ScriptExecutionEventArgs
            {
                Script = script,
                StartTime = result.StartTime,
                EndTime = result.EndTime,
                Success = result.Success,
                Message = result.Message,
                ProcessedCount = result.ProcessedCount,
                ErrorMessage = result.ErrorMessage
            });

            Console.WriteLine($"[ScheduleService] 脚本执行完成: {script.Name}, 成功: {result.Success}, 处理: {result.ProcessedCount}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleService] 脚本执行异常: {script.Name}, 错误: {ex.Message}");
            
            // The execution result is unavailable here, so both start and end are stamped with the
            // time of the catch.
            _autoOptimizeService.UpdateExecutionRecord(script.Id, false, ex.Message);

            ScriptExecuted?.Invoke(this, new ScriptExecutionEventArgs
            {
                Script = script,
                StartTime = DateTime.Now,
                EndTime = DateTime.Now,
                Success = false,
                ErrorMessage = ex.Message
            });
        }
        finally
        {
            lock (_lock)
            {
                _runningScripts.Remove(script.Id);
            }
        }
    }

    /// <summary>
    /// Runs a script at once and returns its result. If the script is already running, it refuses
    /// instead of waiting. Exceptions become a failed result rather than a ScriptExecuted event.
    /// </summary>
    public async Task<ScriptExecutionResult> ExecuteNowAsync(string scriptId)
    {
        var script = _autoOptimizeService.GetScriptById(scriptId);
        if (script == null)
        {
            return new ScriptExecutionResult
            {
                Success = false,
                ErrorMessage = "脚本不存在"
            };
        }

        lock (_lock)
        {
            if (_runningScripts.Contains(script.Id))
            {
                return new ScriptExecutionResult
                {
                    Success = false,
                    ErrorMessage = "脚本正在执行中"
                };
            }
            _runningScripts.Add(script.Id);
        }

        try
        {
            Console.WriteLine($"[ScheduleService] 手动执行脚本: {script.Name}");

            var result = await _executionService.ExecuteAsync(script);

            _autoOptimizeService.UpdateExecutionRecord(script.Id, result.Success, result.ErrorMessage);

            ScriptExecuted?.Invoke(this, new ScriptExecutionEventArgs
            {
                Script = script,
                StartTime = result.StartTime,
                EndTime = result.EndTime,
                Success = result.Success,
                Message = result.Message,
                ProcessedCount = result.ProcessedCount,
                ErrorMessage = result.ErrorMessage
            });

            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleService] 脚本执行异常: {script.Name}, 错误: {ex.Message}");
            
            _autoOptimizeService.UpdateExecutionRecord(script.Id, false, ex.Message);

            return new ScriptExecutionResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        finally
        {
            lock (_lock)
            {
                _runningScripts.Remove(script.Id);
            }
        }
    }

    public List<AutoOptimizeScript> GetAllScripts() => _autoOptimizeService.GetAllScripts();

    public AutoOptimizeService GetAutoOptimizeService() => _autoOptimizeService;

    public ScriptExecutionService GetExecutionService() => _executionService;

    /// <summary>
    /// Only the timer is stopped and released, and a second call does nothing; scripts already
    /// running are not cancelled.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        
        _timer?.Stop();
        _timer?.Dispose();
        
        _disposed = true;
    }
}

/// <summary>
/// For ScriptStarted only Script and StartTime are set, while ScriptExecuted also carries the end
/// time and outcome fields.
/// </summary>
public class ScriptExecutionEventArgs : EventArgs
{
    public AutoOptimizeScript Script { get; set; } = null!;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = null!;
    public int ProcessedCount { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Produced by ScriptExecutionService.ExecuteAsync; the failure results built in ExecuteNowAsync
/// set only Success and ErrorMessage.
/// </summary>
public class ScriptExecutionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = null!;
    public string? ErrorMessage { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int ProcessedCount { get; set; }
}
