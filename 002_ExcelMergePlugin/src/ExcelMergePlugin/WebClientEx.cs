/*
 * Subclasses WebClient so each request it creates gets the Timeout value in milliseconds, 10000 by
 * default.
 */
using System;
using System.Net;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 增强版 WebClient，支持设置请求超时时间
    /// </summary>
    class WebClientEx : WebClient
    {
        /// <summary>
        /// 请求超时时间（毫秒）
        /// </summary>
        public int Timeout { get; set; } = 10000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = base.GetWebRequest(address);
            // A null request is returned unchanged, with no timeout set.
            if (req != null)
            {
                req.Timeout = Timeout;
            }
            return req;
        }
    }
}
