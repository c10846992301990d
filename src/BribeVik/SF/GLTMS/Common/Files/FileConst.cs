/*
 * Supplies file settings: the attachment service base URL, read from configuration with fallbacks,
 * and the upload folder path, fixed at type initialization.
 */
using BribeVik.Framework.Config;
using System.IO;

namespace BribeVik.SF.GLTMS.Common.Files
{
    public static class FileConst
    {
        /// <summary>
        /// 解析 EFile（Attachment）服务地址。
        /// 依次读取 Service:EFileUrl、Services:EFileUrl、Attachment:BaseUrl，取第一个非空值。
        /// </summary>
        public static string ResolveEFileUrl()
        {
            var fromService = EConfig.GetAppSetting<string>("Service:EFileUrl", string.Empty);
            var fromServices = EConfig.GetAppSetting<string>("Services:EFileUrl", string.Empty);
            var fromAttachment = EConfig.GetAppSetting<string>("Attachment:BaseUrl", string.Empty);

            var url = fromService;
            if (string.IsNullOrWhiteSpace(url)) url = fromServices;
            if (string.IsNullOrWhiteSpace(url)) url = fromAttachment;

            // Whitespace-only values count as missing; a found value is trimmed and loses every
            // trailing slash, so " base// " becomes "base", and callers get an empty string when
            // no key is set.
            return string.IsNullOrWhiteSpace(url) ? string.Empty : url.Trim().TrimEnd('/');
        }

        #region         获取当前文件所在的目录地址

        /// <summary>
        /// Evaluated once, from the working directory at first use of the class, and ends with a
        /// backslash separator.
        /// </summary>
        public static readonly string UpLoadPath = Directory.GetCurrentDirectory() + "\\wwwroot\\UpLoad\\";
        #endregion

    }
}
