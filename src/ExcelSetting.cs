/*
 * Calls EConfig for the Excel:AttachmentAppCode setting on every access.
 */
using BribeVik.Framework.Config;

namespace BribeVik.Framework.Excel
{
    public static class ExcelSetting
    {
        public static string AttachmentAppCode => EConfig.GetAppSetting<string>("Excel:AttachmentAppCode");
    }
}
