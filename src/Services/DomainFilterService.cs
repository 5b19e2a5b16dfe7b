/*
 * Decides whether a URL or domain may be visited, using a config read once from
 * Config/domains.json under the application base directory and replaced by built-in defaults when
 * the file is missing, holds null or fails to load. In whitelist mode a host passes only if it
 * matches an allowed entry; otherwise it passes unless it matches a blocked entry. Every public
 * member takes the same lock, and each change writes the whole config straight back to the same
 * file. URL checks first cut the host down to its last two labels before matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelneFen.Services
{
    public class DomainFilterService
    {
        private readonly string _configPath;
        private readonly DomainConfig _config;
        /// <summary>
        /// Guards both domain lists and the mode flag; SaveConfig is only called while this lock is
        /// held.
        /// </summary>
        private readonly object _lock = new();

        public DomainFilterService()
        {
            _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "domains.json");
            _config = LoadConfig();
        }

        /// <summary>
        /// Load errors are written to the console and replaced by defaults. Properties missing from
        /// the file keep their initializers, so an empty object yields empty lists with whitelist
        /// mode off.
        /// </summary>
        private DomainConfig LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    return JsonSerializer.Deserialize<DomainConfig>(json) ?? CreateDefaultConfig();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载域名配置失败：{ex.Message}");
            }
            return CreateDefaultConfig();
        }

        /// <summary>
        /// Whitelist mode is off in the defaults, so the allowed list goes unused and, with no
        /// blocked entries, every parseable URL is allowed.
        /// </summary>
        private DomainConfig CreateDefaultConfig()
        {
            return new DomainConfig
            {
                AllowedDomains = new List<string>
                {
                    "taobao.com",
                    "tbcdn.cn",
                    "alicdn.com",
                    "alibaba.com",
                    "1688.com",
                    "tmall.com",
                    "etao.com",
                    "alipay.com",
                    "aliyun.com"
                },
                BlockedDomains = new List<string>(),
                WhitelistMode = false
            };
        }

        public bool IsUrlAllowed(string url)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(url)) return false;
                
                try
                {
                    // A relative or malformed URL makes the Uri constructor throw, and the catch
                    // treats it as disallowed.
                    var uri = new Uri(url);
                    var host = uri.Host.ToLower();
                    
                    var parts = host.Split('.');
                    var mainDomain = parts.Length > 2 
                        ? string.Join(".", parts.Skip(parts.Length - 2))
                        : host;

                    // Because of that reduction, a list entry with three or more labels never
                    // matches a URL here; only entries of one or two labels can.
                    if (_config.WhitelistMode)
                    {
                        return _config.AllowedDomains.Any(d => MatchesDomain(mainDomain, d));
                    }
                    else
                    {
                        return !_config.BlockedDomains.Any(d => MatchesDomain(mainDomain, d));
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Same decision as IsUrlAllowed, but also returns the reduced two-label domain, or an
        /// empty string for empty or unparseable input.
        /// </summary>
        public (bool Allowed, string Domain) CheckUrl(string url)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(url)) return (false, string.Empty);
                
                try
                {
                    var uri = new Uri(url);
                    var host = uri.Host.ToLower();
                    
                    var parts = host.Split('.');
                    var mainDomain = parts.Length > 2 
                        ? string.Join(".", parts.Skip(parts.Length - 2))
                        : host;

                    bool allowed;
                    if (_config.WhitelistMode)
                    {
                        allowed = _config.AllowedDomains.Any(d => MatchesDomain(mainDomain, d));
                    }
                    else
                    {
                        allowed = !_config.BlockedDomains.Any(d => MatchesDomain(mainDomain, d));
                    }
                    
                    return (allowed, mainDomain);
                }
                catch
                {
                    return (false, string.Empty);
                }
            }
        }

        /// <summary>
        /// The host is not reduced here, so a full host like cdn.taobao.com matches a taobao.com
        /// entry through the suffix rule.
        /// </summary>
        public bool IsDomainAllowed(string domain)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(domain)) return false;

                domain = domain.ToLower();

                if (_config.WhitelistMode)
                {
                    return _config.AllowedDomains.Any(d => MatchesDomain(domain, d));
                }
                else
                {
                    return !_config.BlockedDomains.Any(d => MatchesDomain(domain, d));
                }
            }
        }

        /// <summary>
        /// Matches exactly or on a dot boundary, so xtaobao.com does not match taobao.com. The
        /// comparison is ordinal, and entries read from the file are not lower-cased.
        /// </summary>
        private static bool MatchesDomain(string host, string domain)
        {
            if (string.IsNullOrEmpty(domain)) return false;
            return host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stores the domain lower-cased and saves only when it is new; a null argument throws.
        /// </summary>
        public void AddAllowedDomain(string domain)
        {
            lock (_lock)
            {
                if (!_config.AllowedDomains.Contains(domain.ToLower()))
                {
                    _config.AllowedDomains.Add(domain.ToLower());
                    SaveConfig();
                }
            }
        }

        /// <summary>
        /// Saves the file even when the domain was not in the list.
        /// </summary>
        public void RemoveAllowedDomain(string domain)
        {
            lock (_lock)
            {
                _config.AllowedDomains.Remove(domain.ToLower());
                SaveConfig();
            }
        }

        public void AddBlockedDomain(string domain)
        {
            lock (_lock)
            {
                if (!_config.BlockedDomains.Contains(domain.ToLower()))
                {
                    _config.BlockedDomains.Add(domain.ToLower());
                    SaveConfig();
                }
            }
        }

        public void RemoveBlockedDomain(string domain)
        {
            lock (_lock)
            {
                _config.BlockedDomains.Remove(domain.ToLower());
                SaveConfig();
            }
        }

        /// <summary>
        /// Returns a copy so callers cannot change the internal list without the lock.
        /// </summary>
        public List<string> GetAllowedDomains()
        {
            lock (_lock)
            {
                return _config.AllowedDomains.ToList();
            }
        }

        public List<string> GetBlockedDomains()
        {
            lock (_lock)
            {
                return _config.BlockedDomains.ToList();
            }
        }

        public void SetWhitelistMode(bool enabled)
        {
            lock (_lock)
            {
                _config.WhitelistMode = enabled;
                SaveConfig();
            }
        }

        /// <summary>
        /// Write errors are only logged, so the in-memory change stays in effect while the file
        /// keeps its previous content.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                var dir = Path.GetDirectoryName(_configPath);
                if (dir != null && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_config, options);
                File.WriteAllText(_configPath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"保存域名配置失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Returns a detached copy; editing it does not affect the service.
        /// </summary>
        public DomainConfig GetConfig()
        {
            lock (_lock)
            {
                return new DomainConfig
                {
                    AllowedDomains = _config.AllowedDomains.ToList(),
                    BlockedDomains = _config.BlockedDomains.ToList(),
                    WhitelistMode = _config.WhitelistMode
                };
            }
        }

        public class DomainConfig
        {
            public List<string> AllowedDomains { get; set; } = new();
            public List<string> BlockedDomains { get; set; } = new();
            public bool WhitelistMode { get; set; } = false;
        }
    }
}
