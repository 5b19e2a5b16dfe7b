/*
 * Captures an account's Alimama login tokens from the browser's own traffic without changing any
 * request. The RequestHandler hands every request a fresh CustomResourceRequestHandler carrying
 * the account id. That handler looks only at .json calls to one.alimama.com that carry a csrfId in
 * the query. It takes loginPointId from the JSON body first, then from the query, then from the
 * value already stored, and saves the pair through GlobalTokenService.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Web;
using CefSharp;
using CefSharp.Handler;

namespace PelneFen.Services
{
    /// <summary>
    /// 浏览器请求处理器 - 每个请求交给 CustomResourceRequestHandler 读取该账号的登录凭证
    /// </summary>
    public class CustomRequestHandler : RequestHandler
    {
        private readonly string _accountId;

        public CustomRequestHandler(string accountId)
        {
            _accountId = accountId;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // A new handler per request holds only the account id, so no state is shared between
            // requests.
            return new CustomResourceRequestHandler(_accountId);
        }
    }

    /// <summary>
    /// 资源请求处理器 - 从阿里妈妈页面自身发出的 *.json 请求中读取登录凭证（csrfId、loginPointId），
    /// 交给 GlobalTokenService 保存到该账号名下
    /// </summary>
    public class CustomResourceRequestHandler : ResourceRequestHandler
    {
        private readonly string _accountId;

        public CustomResourceRequestHandler(string accountId)
        {
            _accountId = accountId;
        }

        /// <summary>
        /// 请求发出前调用；不拦截任何请求
        /// </summary>
        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, IRequestCallback callback)
        {
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
                || uri.Host != "one.alimama.com"
                || !uri.AbsolutePath.EndsWith(".json"))
            {
                return CefReturnValue.Continue;
            }

            var query = HttpUtility.ParseQueryString(uri.Query);
            var csrfId = query["csrfId"];
            // Without a csrfId nothing is stored, so earlier tokens stay in place.
            if (string.IsNullOrEmpty(csrfId)) return CefReturnValue.Continue;

            // Body wins over query, which wins over the stored value: a body {"loginPointId":"p1"}
            // with "?loginPointId=p2" stores "p1".
            var loginPointId = ReadLoginPointId(request.PostData) ?? query["loginPointId"]
                ?? GlobalTokenService.Instance.GetLoginPointId(_accountId);
            GlobalTokenService.Instance.UpdateToken(_accountId, csrfId, loginPointId);
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// 从 JSON 请求体（各段字节按 UTF-8）读取 loginPointId，读不到返回 null
        /// </summary>
        private static string? ReadLoginPointId(IPostData? body)
        {
            if (body == null) return null;
            // All body elements are joined before decoding; elements without bytes add nothing,
            // and an empty result means no body value.
            var postData = Encoding.UTF8.GetString(body.Elements.SelectMany(e => e.Bytes ?? Array.Empty<byte>()).ToArray());
            if (string.IsNullOrEmpty(postData)) return null;
            try
            {
                using var doc = JsonDocument.Parse(postData);
                // A non-object root, a missing key, or a non-string value all give null, so the
                // query or stored value is used instead.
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
