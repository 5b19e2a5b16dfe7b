using System;
using System.Text.Json;
using System.Web;
using CefSharp;
using CefSharp.Wpf;

namespace PelneFen.Services
{
    /// <summary>
    /// 浏览器请求处理器 - 从阿里妈妈页面自身发出的 *.json 请求中读取登录凭证（csrfId、loginPointId），
    /// 交给 GlobalTokenService 保存到该账号名下
    /// </summary>
    public class CustomRequestHandler : IRequestHandler
    {
        private readonly string _accountId;

        public CustomRequestHandler(string accountId)
        {
            _accountId = accountId;
        }

        /// <summary>
        /// 请求发出前调用；不拦截任何请求
        /// </summary>
        public bool OnBeforeResourceLoad(ChromiumWebBrowser browser, IRequest request)
        {
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
                || uri.Host != "one.alimama.com"
                || !uri.AbsolutePath.EndsWith(".json"))
            {
                return false;
            }

            var query = HttpUtility.ParseQueryString(uri.Query);
            var csrfId = query["csrfId"];
            if (string.IsNullOrEmpty(csrfId)) return false;

            var loginPointId = ReadLoginPointId(request.PostData) ?? query["loginPointId"]
                ?? GlobalTokenService.Instance.GetLoginPointId(_accountId);
            GlobalTokenService.Instance.UpdateToken(_accountId, csrfId, loginPointId);
            return false;
        }

        /// <summary>
        /// 从 JSON 请求体读取 loginPointId，读不到返回 null
        /// </summary>
        private static string? ReadLoginPointId(string? postData)
        {
            if (string.IsNullOrEmpty(postData)) return null;
            try
            {
                using var doc = JsonDocument.Parse(postData);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("loginPointId", out var value)
                    && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
