using CefSharp;
using CefSharp.Wpf;

namespace PelneFen.Services
{
    /// <summary>
    /// 浏览器弹出窗口处理器 - 弹出的页面在当前浏览器中打开，不弹出新窗口
    /// </summary>
    public class CustomLifeSpanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// 在当前浏览器加载目标地址，并取消原生弹出窗口
        /// </summary>
        public bool OnBeforePopup(ChromiumWebBrowser browser, string targetUrl)
        {
            if (!string.IsNullOrEmpty(targetUrl))
            {
                browser.Load(targetUrl);
            }
            return true;
        }
    }
}
