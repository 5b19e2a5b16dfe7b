/*
 * Keeps the automatic optimization scripts in memory and mirrors them to a JSON file in the Config
 * folder under the application's base directory. The constructor creates that folder and loads the
 * file. When the file is absent, empty or unreadable, it falls back to four built-in scripts that
 * start disabled. Every public read and write takes one lock, and each change is written straight
 * back to disk through SaveScripts. Changes to timing or run results refresh NextRunTime through
 * the script's own CalculateNextRunTime. Built-in scripts can be reset to defaults but never
 * deleted.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using PelneFen.Models;

namespace PelneFen.Services;

/// <summary>
/// 自动优化服务
/// </summary>
public class AutoOptimizeService
{
    private readonly string _configPath;
    private readonly string _scriptsFile;
    /// <summary>
    /// Guards both the in-memory list and the file writes. The monitor is reentrant, so methods
    /// already holding it can call SaveScripts, which locks again, without blocking.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Replaced as a whole on load or fallback, otherwise changed in place. It starts empty, so a
    /// failed initialization leaves an empty, usable service.
    /// </summary>
    private List<AutoOptimizeScript> _scripts = new();

    public AutoOptimizeService()
    {
        // Resolved against the application base directory rather than the working directory, so
        // the file location does not depend on how the process was started.
        _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        _scriptsFile = Path.Combine(_configPath, "autoscripts.json");
        Initialize();
    }

    /// <summary>
    /// 初始化
    /// </summary>
    private void Initialize()
    {
        try
        {
            // If creating the folder throws, LoadScripts is skipped and the service runs with an
            // empty list until scripts are added.
            if (!Directory.Exists(_configPath))
            {
                Directory.CreateDirectory(_configPath);
            }
            LoadScripts();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"初始化自动优化服务失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 加载脚本配置
    /// </summary>
    private void LoadScripts()
    {
        // Also runs from the constructor, before any other thread can see the instance; the lock
        // keeps the pattern uniform with the other methods.
        lock (_lock)
        {
            try
            {
                if (File.Exists(_scriptsFile))
                {
                    var json = File.ReadAllText(_scriptsFile);
                    var scripts = JsonSerializer.Deserialize<List<AutoOptimizeScript>>(json);
                    // A file whose content is the JSON literal null deserializes to null, so the
                    // list stays empty and falls through to the built-in defaults below.
                    if (scripts != null)
                    {
                        _scripts = scripts;
                    }
                }

                // Covers both a missing file and a file holding an empty array. Either way the
                // defaults are created and written out, so the file exists after the first run.
                if (!_scripts.Any())
                {
                    _scripts = CreateBuiltInScripts();
                    SaveScripts();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载脚本配置失败：{ex.Message}");
                // Malformed JSON or a read error lands here. The defaults are used in memory but
                // not saved, so the unreadable file stays on disk until the next change overwrites
                // it.
                _scripts = CreateBuiltInScripts();
            }
        }
    }

    /// <summary>
    /// 保存脚本配置
    /// </summary>
    private void SaveScripts()
    {
        lock (_lock)
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                var json = JsonSerializer.Serialize(_scripts, options);
                File.WriteAllText(_scriptsFile, json);
            }
            catch (Exception ex)
            {
                // A failed write is only logged. The in-memory change stays, so memory and disk
                // can differ until a later save succeeds.
                Console.WriteLine($"保存脚本配置失败：{ex.Message}");
            }
        }
    }

    /// <summary>
    /// 创建内置脚本
    /// </summary>
    private List<AutoOptimizeScript> CreateBuiltInScripts()
    {
        // Builds fresh instances on every call, so a reset never shares objects with the previous
        // list. All four use fixed Ids, start disabled, and carry PlanType 1.
        return new List<AutoOptimizeScript>
        {
            new AutoOptimizeScript
            {
                Id = "builtin-low-roi-pause",
                Name = "低ROI暂停",
                Description = "ROI低于阈值时自动暂停计划",
                IsBuiltIn = true,
                IsEnabled = false,
                PlanType = 1,
                ConditionLogic = ConditionLogic.All,
                Conditions = new List<OptimizeCondition>
                {
                    new OptimizeCondition { Field = "ROI", Operator = "<", Value = 1.5 },
                    new OptimizeCondition { Field = "Cost", Operator = ">=", Value = 50d }
                },
                ActionType = OptimizeActionType.Pause,
                ScheduleType = ScheduleType.Daily,
                ExecutionTime = "10:00"
            },
            new AutoOptimizeScript
            {
                Id = "builtin-no-conversion-delete",
                Name = "长期无转化删除",
                Description = "投放超过N天且花费达到阈值但无转化时自动删除",
                IsBuiltIn = true,
                IsEnabled = false,
                PlanType = 1,
                ConditionLogic = ConditionLogic.All,
                Conditions = new List<OptimizeCondition>
                {
                    new OptimizeCondition { Field = "LaunchDays", Operator = ">=", Value = 7d },
                    new OptimizeCondition { Field = "Cost", Operator = ">=", Value = 100d },
                    new OptimizeCondition { Field = "Orders", Operator = "==", Value = 0 }
                },
                ActionType = OptimizeActionType.Delete,
                ScheduleType = ScheduleType.Daily,
                ExecutionTime = "08:00"
            },
            new AutoOptimizeScript
            {
                Id = "builtin-low-impression-pause",
                Name = "低展现暂停",
                Description = "展现量过低且花费达到阈值时暂停",
                IsBuiltIn = true,
                IsEnabled = false,
                PlanType = 1,
                ConditionLogic = ConditionLogic.All,
                Conditions = new List<OptimizeCondition>
                {
                    new OptimizeCondition { Field = "Impressions", Operator = "<", Value = 100d },
                    new OptimizeCondition { Field = "Cost", Operator = ">=", Value = 30d }
                },
                ActionType = OptimizeActionType.Pause,
                ScheduleType = ScheduleType.Daily,
                ExecutionTime = "22:00"
            },
            new AutoOptimizeScript
            {
                Id = "builtin-high-ctr-pause",
                Name = "高点击低转化暂停",
                Description = "点击率高但转化率过低时暂停",
                IsBuiltIn = true,
                IsEnabled = false,
                PlanType = 1,
                ConditionLogic = ConditionLogic.All,
                Conditions = new List<OptimizeCondition>
                {
                    new OptimizeCondition { Field = "Ctr", Operator = ">=", Value = 5d },
                    new OptimizeCondition { Field = "Clicks", Operator = ">=", Value = 50d },
                    new OptimizeCondition { Field = "Cvr", Operator = "<", Value = 0.5 },
                    new OptimizeCondition { Field = "Cost", Operator = ">=", Value = 50d }
                },
                ActionType = OptimizeActionType.Pause,
                ScheduleType = ScheduleType.Daily,
                ExecutionTime = "14:00"
            }
        };
    }

    /// <summary>
    /// 获取所有脚本
    /// </summary>
    public List<AutoOptimizeScript> GetAllScripts()
    {
        lock (_lock)
        {
            // Returns a new list holding the same script objects. Reordering the result is
            // harmless, but editing a returned script changes the stored one without saving it.
            return _scripts.ToList();
        }
    }

    /// <summary>
    /// 获取启用的脚本
    /// </summary>
    public List<AutoOptimizeScript> GetEnabledScripts()
    {
        lock (_lock)
        {
            return _scripts.Where(s => s.IsEnabled).ToList();
        }
    }

    /// <summary>
    /// 根据ID获取脚本
    /// </summary>
    public AutoOptimizeScript? GetScriptById(string id)
    {
        lock (_lock)
        {
            // Returns the first match, or null for an unknown or null id.
            return _scripts.FirstOrDefault(s => s.Id == id);
        }
    }

    /// <summary>
    /// 添加脚本
    /// </summary>
    public void AddScript(AutoOptimizeScript script)
    {
        lock (_lock)
        {
            // Only empty or null Ids are generated, as 32 hex digits without dashes. A supplied Id
            // is not checked against existing ones, so a duplicate makes later lookups find only
            // the earlier entry.
            if (string.IsNullOrEmpty(script.Id))
            {
                script.Id = Guid.NewGuid().ToString("N");
            }
            // 定时调度按 NextRunTime 判断，新脚本需算出下次执行时间
            script.NextRunTime = script.CalculateNextRunTime();
            _scripts.Add(script);
            SaveScripts();
        }
    }

    /// <summary>
    /// 更新脚本
    /// </summary>
    public bool UpdateScript(AutoOptimizeScript script)
    {
        lock (_lock)
        {
            // Matching is by Id only. The incoming object takes the slot, including its IsBuiltIn
            // flag, so the list order is preserved.
            var index = _scripts.FindIndex(s => s.Id == script.Id);
            if (index >= 0)
            {
                // The whole object is replaced, so the caller's copy must carry the run counters
                // and times it wants kept.
                // 执行时间或周期可能已改，重新计算下次执行时间
                script.NextRunTime = script.CalculateNextRunTime();
                _scripts[index] = script;
                SaveScripts();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 删除脚本
    /// </summary>
    public bool DeleteScript(string id)
    {
        lock (_lock)
        {
            var script = _scripts.FirstOrDefault(s => s.Id == id);
            if (script != null)
            {
                // Built-in scripts are refused with false, the same result as an unknown id, so
                // callers cannot tell the two cases apart.
                if (script.IsBuiltIn)
                {
                    return false;
                }
                _scripts.Remove(script);
                SaveScripts();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 启用/禁用脚本
    /// </summary>
    public bool ToggleScriptEnabled(string id)
    {
        lock (_lock)
        {
            var script = _scripts.FirstOrDefault(s => s.Id == id);
            if (script != null)
            {
                script.IsEnabled = !script.IsEnabled;
                // Only enabling refreshes NextRunTime. Disabling leaves the old value in place.
                if (script.IsEnabled)
                {
                    script.NextRunTime = script.CalculateNextRunTime();
                }
                SaveScripts();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 更新执行记录
    /// </summary>
    public void UpdateExecutionRecord(string id, bool success, string? error = null)
    {
        lock (_lock)
        {
            // An unknown id is ignored silently, with nothing recorded and nothing saved.
            var script = _scripts.FirstOrDefault(s => s.Id == id);
            if (script != null)
            {
                // Uses local time, matching the local clock implied by ExecutionTime values such
                // as "10:00".
                script.LastRunTime = DateTime.Now;
                if (success)
                {
                    script.SuccessCount++;
                    script.LastError = null;
                }
                else
                {
                    script.FailCount++;
                    script.LastError = error;
                }
                // Recomputed after every run, whether it succeeded or failed, so a failure does
                // not leave the script due again immediately.
                script.NextRunTime = script.CalculateNextRunTime();
                SaveScripts();
            }
        }
    }

    /// <summary>
    /// 重置内置脚本为默认配置
    /// </summary>
    public void ResetBuiltInScripts()
    {
        lock (_lock)
        {
            // Removes the built-ins wherever they sat and appends fresh default copies at the end.
            // Any edits, enabled state and run counters on them are lost, while user scripts keep
            // their order.
            _scripts.RemoveAll(s => s.IsBuiltIn);
            _scripts.AddRange(CreateBuiltInScripts());
            SaveScripts();
        }
    }
}
