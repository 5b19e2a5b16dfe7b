/*
 * Sends user feedback as camelCase JSON to a remote HTTP endpoint and keeps two JSON files in a
 * Feedback folder beside the application. One file is a queue of feedback that could not be sent;
 * the other is a history of accepted submissions. SubmitFeedbackAsync posts one item. On a
 * server-confirmed success it records history and then retries the whole offline queue. Network
 * errors, timeouts, other exceptions, and failed responses with no server message add the item to
 * the queue instead. All reads and writes of both files go through one lock object. The server
 * address comes from an optional config file, with a built-in default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PelneFen.Models;

namespace PelneFen.Services
{
    /// <summary>
    /// 反馈提交服务
    /// </summary>
    public class FeedbackService
    {
        /// <summary>
        /// A single HttpClient is reused for every post, with a 30-second timeout. A timeout
        /// surfaces as TaskCanceledException, which SubmitFeedbackAsync handles.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _offlineCachePath;
        private readonly string _historyPath;
        /// <summary>
        /// Default address, replaced in the constructor when the config file gives a non-blank
        /// baseUrl.
        /// </summary>
        private readonly string _apiBaseUrl = "https://api.feedback-service.example/api/feedback";
        /// <summary>
        /// Guards both JSON files. The C# lock is re-entrant on the same thread, which lets
        /// SaveToOfflineCache and SaveToHistory call the load methods while already holding it.
        /// </summary>
        private readonly object _lock = new object();

        public FeedbackService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // The folder is created at construction, so later file writes do not fail for a
            // missing directory.
            var appDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Feedback");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            _offlineCachePath = Path.Combine(appDataPath, "offline_cache.json");
            _historyPath = Path.Combine(appDataPath, "history.json");
            // The default is overridden only when LoadBaseUrl returns a non-null value.
            _apiBaseUrl = LoadBaseUrl() ?? _apiBaseUrl;
        }

        /// <summary>
        /// 读取 Config/feedback.json 中的服务器地址 {"baseUrl": ...}，文件缺失或无效时返回 null
        /// </summary>
        private static string? LoadBaseUrl()
        {
            try
            {
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "feedback.json");
                if (!File.Exists(configPath))
                {
                    return null;
                }

                // Any failure returns null through the catch: an unreadable file, invalid JSON, a
                // missing baseUrl property (GetProperty throws), or a non-string value (GetString
                // throws).
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                var baseUrl = doc.RootElement.GetProperty("baseUrl").GetString();
                // A blank or whitespace value is treated as absent, so the default address stays
                // in use.
                return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载反馈配置失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 提交反馈到服务器
        /// </summary>
        public async Task<FeedbackResult> SubmitFeedbackAsync(FeedbackModel feedback)
        {
            try
            {
                var json = JsonSerializer.Serialize(feedback, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Every submission, including queued retries, goes to the base address plus
                // "/submit".
                var response = await _httpClient.PostAsync($"{_apiBaseUrl}/submit", content);

                var responseContent = await response.Content.ReadAsStringAsync();
                // The body is parsed before the status check so that error responses can still
                // supply a message. An empty or non-JSON body makes Deserialize throw, and the
                // general catch below then queues the feedback.
                var serverResult = JsonSerializer.Deserialize<FeedbackResult>(responseContent, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                if (response.IsSuccessStatusCode)
                {
                    // Success needs both a success status code and Success set in the body.
                    // History is then saved with the server's id, or "" if it has none, and the
                    // queue is flushed.
                    if (serverResult != null && serverResult.Success)
                    {
                        SaveToHistory(feedback, serverResult.FeedbackId?.ToString() ?? "");
                        // The queue flush is awaited, so the caller waits for every queued retry
                        // before getting its result.
                        await SubmitOfflineCacheAsync();
                        return serverResult;
                    }
                    // The server answered with a success status but did not accept the item. Its
                    // result is returned as is, and the item is not queued.
                    return serverResult ?? new FeedbackResult { Success = false, Message = "提交失败，请检查输入内容" };
                }
                else
                {
                    // For a failure status, a server-supplied message is returned without queuing.
                    // Only a failure with no message queues the item.
                    if (!string.IsNullOrEmpty(serverResult?.Message))
                    {
                        return new FeedbackResult { Success = false, Message = serverResult.Message };
                    }

                    SaveToOfflineCache(feedback);
                    return new FeedbackResult
                    {
                        Success = false,
                        Message = "网络异常，反馈已保存到本地，将在下次连接成功时自动提交"
                    };
                }
            }
            catch (HttpRequestException ex)
            {
                SaveToOfflineCache(feedback);
                return new FeedbackResult
                {
                    Success = false,
                    Message = $"网络请求失败({(int)(ex.StatusCode ?? 0)})，反馈已保存到本地"
                };
            }
            catch (TaskCanceledException)
            {
                // Also covers HttpClient's own timeout, which is reported as a cancellation.
                SaveToOfflineCache(feedback);
                return new FeedbackResult
                {
                    Success = false,
                    Message = "请求超时，反馈已保存到本地，将在下次连接成功时自动提交"
                };
            }
            catch (Exception ex)
            {
                SaveToOfflineCache(feedback);
                return new FeedbackResult
                {
                    Success = false,
                    Message = "提交异常：" + ex.Message
                };
            }
        }

        /// <summary>
        /// 保存反馈到离线缓存
        /// </summary>
        private void SaveToOfflineCache(FeedbackModel feedback)
        {
            // The lock spans load, append and write, so two saves running at once cannot overwrite
            // each other's added item.
            lock (_lock)
            {
                try
                {
                    var cachedFeedbacks = LoadOfflineCache();
                    cachedFeedbacks.Add(feedback);

                    var json = JsonSerializer.Serialize(cachedFeedbacks, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

                    // The whole queue file is rewritten on every save.
                    File.WriteAllText(_offlineCachePath, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"保存离线缓存失败：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 加载离线缓存
        /// </summary>
        private List<FeedbackModel> LoadOfflineCache()
        {
            // A missing, empty or unparsable file all read as an empty list. A corrupt queue
            // therefore looks empty, and the next save replaces it.
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_offlineCachePath))
                    {
                        return new List<FeedbackModel>();
                    }

                    var json = File.ReadAllText(_offlineCachePath);
                    return JsonSerializer.Deserialize<List<FeedbackModel>>(json, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    }) ?? new List<FeedbackModel>();
                }
                catch
                {
                    return new List<FeedbackModel>();
                }
            }
        }

        /// <summary>
        /// 提交离线缓存的反馈
        /// </summary>
        private async Task SubmitOfflineCacheAsync()
        {
            // The queue is loaded once as a snapshot. Items are then sent one at a time, in order,
            // without holding the lock, because an await cannot occur inside a lock block.
            var cachedFeedbacks = LoadOfflineCache();
            if (cachedFeedbacks.Count == 0)
            {
                return;
            }

            // Holds positions in the snapshot list, not server ids.
            var successIds = new List<int>();

            for (int i = 0; i < cachedFeedbacks.Count; i++)
            {
                var feedback = cachedFeedbacks[i];
                try
                {
                    var json = JsonSerializer.Serialize(feedback, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await _httpClient.PostAsync($"{_apiBaseUrl}/submit", content);

                    // A failure status or a Success of false leaves the item queued. An exception
                    // skips to the next item.
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var result = JsonSerializer.Deserialize<FeedbackResult>(responseContent, new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                        });

                        if (result != null && result.Success)
                        {
                            successIds.Add(i);
                            SaveToHistory(feedback, result.FeedbackId?.ToString() ?? "");
                        }
                    }
                }
                catch
                {
                    continue;
                }
            }

            if (successIds.Count > 0)
            {
                // The file is rebuilt under the lock. Items appended after the snapshot was taken
                // are found by skipping the snapshot's count and kept at the end. Example: a
                // snapshot of 3 items where positions 0 and 2 succeeded, with the file now holding
                // 4, gives item 1 followed by the new item.
                lock (_lock)
                {
                    var snapshotCount = cachedFeedbacks.Count;
                    var addedSince = LoadOfflineCache().Skip(snapshotCount).ToList();
                    cachedFeedbacks.RemoveAll(f => successIds.Contains(cachedFeedbacks.IndexOf(f)));
                    cachedFeedbacks.AddRange(addedSince);

                    var json = JsonSerializer.Serialize(cachedFeedbacks, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

                    File.WriteAllText(_offlineCachePath, json);
                }
            }
        }

        /// <summary>
        /// 保存到历史记录
        /// </summary>
        private void SaveToHistory(FeedbackModel feedback, string feedbackId)
        {
            lock (_lock)
            {
                try
                {
                    var history = LoadHistory();
                    // Status always starts as the fixed pending text, and SubmitTime is the local
                    // time of saving, not a time from the server.
                    history.Add(new FeedbackHistoryItem
                    {
                        Id = feedbackId,
                        Type = feedback.Type,
                        Title = feedback.Title,
                        SubmitTime = DateTime.Now,
                        Status = "待处理"
                    });

                    // The history is capped at the 100 newest entries by SubmitTime, so adding a
                    // 101st drops the oldest.
                    if (history.Count > 100)
                    {
                        history = history.OrderByDescending(h => h.SubmitTime).Take(100).ToList();
                    }

                    var json = JsonSerializer.Serialize(history, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

                    File.WriteAllText(_historyPath, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"保存历史记录失败：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 加载历史记录
        /// </summary>
        public List<FeedbackHistoryItem> LoadHistory()
        {
            // Public, and uses the same empty-list fallback as the queue. The lock is re-entrant,
            // so SaveToHistory can call it while holding the lock.
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_historyPath))
                    {
                        return new List<FeedbackHistoryItem>();
                    }

                    var json = File.ReadAllText(_historyPath);
                    return JsonSerializer.Deserialize<List<FeedbackHistoryItem>>(json, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    }) ?? new List<FeedbackHistoryItem>();
                }
                catch
                {
                    return new List<FeedbackHistoryItem>();
                }
            }
        }

        /// <summary>
        /// 获取反馈历史（按时间倒序）
        /// </summary>
        public List<FeedbackHistoryItem> GetFeedbackHistory()
        {
            // The file keeps insertion order. This method returns a copy sorted newest first.
            return LoadHistory().OrderByDescending(h => h.SubmitTime).ToList();
        }

        /// <summary>
        /// 检查是否有离线缓存
        /// </summary>
        public bool HasOfflineCache()
        {
            // Each call reads and parses the whole queue file.
            return LoadOfflineCache().Count > 0;
        }

        /// <summary>
        /// 获取离线缓存数量
        /// </summary>
        public int GetOfflineCacheCount()
        {
            return LoadOfflineCache().Count;
        }
    }
}
