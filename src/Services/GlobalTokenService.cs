/*
 * Keeps per-shop session tokens in memory, keyed by shop id, guarded by one lock, and shared
 * through the static Instance. Callers store tokens with UpdateToken, which stamps the local time.
 * Validity checks compare elapsed minutes with a 15-minute lifetime and a 2-minute early-refresh
 * window. EnsureValidToken raises TokenExpiring when a token is near expiry or a refresh is
 * forced, lets handlers set RefreshRequested, and then rereads the token. It reports whether the
 * token is present, has a non-empty CsrfId and is still within its lifetime. Nothing is persisted.
 */
using System;
using System.Collections.Generic;
using PelneFen.Utils;

namespace PelneFen.Services
{
    /// <summary>
    /// 全局Token管理服务 - 统一管理所有页面的Token
    /// 集中管理店铺Token池
    /// </summary>
    public class GlobalTokenService
    {
        /// <summary>
        /// Created when the type initializes. The public constructor still allows separate
        /// instances, each with its own dictionary.
        /// </summary>
        public static GlobalTokenService Instance { get; } = new GlobalTokenService();
        
        /// <summary>
        /// Token刷新阈值（分钟）- Token有效期15分钟，提前2分钟刷新
        /// </summary>
        public const int TokenValidityMinutes = 15;
        /// <summary>
        /// With these values, the refresh window opens once 13 minutes have elapsed.
        /// </summary>
        public const int TokenRefreshAheadMinutes = 2;
        
        /// <summary>
        /// 店铺Token信息
        /// </summary>
        public class ShopTokenInfo
        {
            public string CsrfId { get; set; } = string.Empty;
            public string LoginPointId { get; set; } = string.Empty;
            public string TraceId { get; set; } = string.Empty;
            /// <summary>
            /// Local time. Every elapsed-time check also uses DateTime.Now.
            /// </summary>
            public DateTime LastUpdated { get; set; }
        }
        
        /// <summary>
        /// Stored ShopTokenInfo objects are mutable and GetToken returns them by reference. Updates
        /// made by UpdateToken are therefore seen by anyone holding an earlier reference.
        /// </summary>
        private readonly Dictionary<string, ShopTokenInfo> _shopTokens = new();
        private readonly object _lock = new();
        
        /// <summary>
        /// Token即将过期时触发
        /// </summary>
        public event EventHandler<TokenExpiringEventArgs>? TokenExpiring;
        
        /// <summary>
        /// Token即将过期事件参数
        /// </summary>
        public class TokenExpiringEventArgs : EventArgs
        {
            public string ShopId { get; }
            public ShopTokenInfo TokenInfo { get; }
            /// <summary>
            /// A TokenExpiring handler sets this to make EnsureValidToken reread the token after
            /// the event.
            /// </summary>
            public bool RefreshRequested { get; set; }
            
            public TokenExpiringEventArgs(string shopId, ShopTokenInfo tokenInfo)
            {
                ShopId = shopId;
                TokenInfo = tokenInfo;
            }
        }
        
        public GlobalTokenService() { }
        
        /// <summary>
        /// 更新店铺Token
        /// </summary>
        public void UpdateToken(string shopId, string csrfId, string loginPointId, string traceId = "")
        {
            // A null or empty shop id is ignored without error.
            if (string.IsNullOrEmpty(shopId)) return;
            
            lock (_lock)
            {
                // The entry is created on the first update and mutated in place afterwards.
                if (!_shopTokens.ContainsKey(shopId))
                {
                    _shopTokens[shopId] = new ShopTokenInfo();
                }
                
                var tokenInfo = _shopTokens[shopId];
                
                var fixedCsrfId = csrfId;
                // The suffix "_1_1_1" is appended unless already present, so "abc" becomes
                // "abc_1_1_1" and "abc_1_1_1" stays unchanged. An empty or null id is stored as
                // given.
                if (!string.IsNullOrEmpty(fixedCsrfId) && !fixedCsrfId.EndsWith("_1_1_1"))
                {
                    fixedCsrfId = fixedCsrfId + "_1_1_1";
                }
                tokenInfo.CsrfId = fixedCsrfId;
                
                tokenInfo.LoginPointId = loginPointId;
                tokenInfo.TraceId = traceId;
                // Every update restarts the 15-minute clock, even if the values did not change.
                tokenInfo.LastUpdated = DateTime.Now;
            }
        }
        
        /// <summary>
        /// 获取店铺Token信息
        /// </summary>
        public ShopTokenInfo? GetToken(string shopId)
        {
            if (string.IsNullOrEmpty(shopId)) return null;
            
            lock (_lock)
            {
                // The live stored object is returned, and callers read its fields outside the
                // lock.
                return _shopTokens.TryGetValue(shopId, out var info) ? info : null;
            }
        }
        
        /// <summary>
        /// 获取CsrfId
        /// </summary>
        public string GetCsrfId(string shopId)
        {
            var token = GetToken(shopId);
            return token?.CsrfId ?? string.Empty;
        }
        
        /// <summary>
        /// 获取LoginPointId
        /// </summary>
        public string GetLoginPointId(string shopId)
        {
            var token = GetToken(shopId);
            return token?.LoginPointId ?? string.Empty;
        }
        
        /// <summary>
        /// 检查Token是否有效
        /// </summary>
        public bool IsTokenValid(string shopId)
        {
            var token = GetToken(shopId);
            if (token == null) return false;
            
            var elapsed = (DateTime.Now - token.LastUpdated).TotalMinutes;
            // Valid means under 15 minutes old with a non-empty CsrfId. A token updated 14.9
            // minutes ago passes; one updated 15 minutes ago fails.
            return elapsed < TokenValidityMinutes && !string.IsNullOrEmpty(token.CsrfId);
        }
        
        /// <summary>
        /// 检查Token是否即将过期（提前2分钟）
        /// </summary>
        public bool IsTokenExpiringSoon(string shopId)
        {
            var token = GetToken(shopId);
            // A missing token counts as expiring.
            if (token == null) return true;
            
            var elapsed = (DateTime.Now - token.LastUpdated).TotalMinutes;
            // True from 13 minutes onward. This check does not look at CsrfId.
            return elapsed >= (TokenValidityMinutes - TokenRefreshAheadMinutes);
        }
        
        /// <summary>
        /// 获取Token剩余有效时间（分钟）
        /// </summary>
        public double GetRemainingMinutes(string shopId)
        {
            var token = GetToken(shopId);
            if (token == null) return 0;
            
            var elapsed = (DateTime.Now - token.LastUpdated).TotalMinutes;
            // Clamped at zero, so 20 elapsed minutes gives 0 rather than -5.
            return Math.Max(0, TokenValidityMinutes - elapsed);
        }
        
        /// <summary>
        /// 确保Token有效，如果即将过期则触发刷新
        /// 返回true表示Token有效可用
        /// </summary>
        public bool EnsureValidToken(string shopId, bool forceRefresh = false)
        {
            var token = GetToken(shopId);
            // A missing token returns false without raising the event, so a handler cannot supply
            // a first token here.
            if (token == null) return false;
            
            // 即将过期或强制刷新时触发事件
            if (forceRefresh || IsTokenExpiringSoon(shopId))
            {
                var args = new TokenExpiringEventArgs(shopId, token);
                // Handlers run synchronously on the caller's thread. With no subscribers,
                // RefreshRequested stays false.
                TokenExpiring?.Invoke(this, args);
                
                // 如果有页面处理了刷新请求，重新获取token
                if (args.RefreshRequested)
                {
                    // Blocks the calling thread for 100 ms before rereading the stored token.
                    System.Threading.Thread.Sleep(100); // 等待刷新完成
                    token = GetToken(shopId);
                }
            }
            
            // The same test as IsTokenValid, applied to the possibly reread token.
            return token != null && !string.IsNullOrEmpty(token.CsrfId) && 
                   (DateTime.Now - token.LastUpdated).TotalMinutes < TokenValidityMinutes;
        }
        
        /// <summary>
        /// 清除店铺Token
        /// </summary>
        public void ClearToken(string shopId)
        {
            lock (_lock)
            {
                // Removing an unknown id does nothing. A null id makes Dictionary.Remove throw
                // ArgumentNullException.
                _shopTokens.Remove(shopId);
            }
        }
        
        /// <summary>
        /// 清除所有Token
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                _shopTokens.Clear();
            }
        }
    }
}
