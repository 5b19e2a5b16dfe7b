/*
 * Keeps popups inside the current browser by loading the popup's URL in place and cancelling the
 * new window; the other lifespan callbacks keep default behaviour.
 */
using CefSharp;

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
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo,
            IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser? newBrowser)
        {
            if (!string.IsNullOrEmpty(targetUrl))
            {
                // The current page is replaced, so the opener page is navigated away from.
                chromiumWebBrowser.Load(targetUrl);
            }
            newBrowser = null;
            // Returning true cancels the native popup; with newBrowser null, no window is created.
            return true;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // False lets the browser close normally.
            return false;
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
