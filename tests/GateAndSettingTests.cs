/*
 * Tests ImportTypeGate leases and the host-configuration settings read through environment
 * variables.
 */
using BribeVik.SF.GLTMS.Common.Files;

namespace BribeVik.Framework.Excel.Tests;

public class GateAndSettingTests
{
    [Fact]
    public void Import_type_gate_admits_one_import_per_type()
    {
        var first = ImportTypeGate.Enter("Order");
        // Names are trimmed and compared without case, so " order " clashes with the held Order
        // lease, while Carrier is admitted.
        Assert.Throws<EBizException>(() => ImportTypeGate.Enter(" order "));
        using (ImportTypeGate.Enter("Carrier")) { }

        first.Dispose();
        var second = ImportTypeGate.Enter("ORDER");
        // Disposing the first lease again does not release the second holder's lease.
        first.Dispose();
        Assert.Throws<EBizException>(() => ImportTypeGate.Enter("Order"));
        second.Dispose();
        ImportTypeGate.Enter("Order").Dispose();
        // A blank type name is refused.
        Assert.Throws<EBizException>(() => ImportTypeGate.Enter(" "));
    }

    [Fact]
    public void Attachment_settings_come_from_host_configuration()
    {
        Environment.SetEnvironmentVariable("Excel__AttachmentAppCode", "APP01");
        // Double underscores map to configuration key separators. The blank Service value is
        // passed over, and the Services value is trimmed and loses its trailing slash.
        Environment.SetEnvironmentVariable("Service__EFileUrl", " ");
        Environment.SetEnvironmentVariable("Services__EFileUrl", " http://localhost:5000/files/ ");
        Environment.SetEnvironmentVariable("Attachment__BaseUrl", "http://localhost:6000");
        Assert.Equal("APP01", ExcelSetting.AttachmentAppCode);
        Assert.Equal("http://localhost:5000/files", FileConst.ResolveEFileUrl());

        Environment.SetEnvironmentVariable("Services__EFileUrl", null);
        // With Services unset the URL falls back to Attachment:BaseUrl. With all of them unset the
        // URL is empty and the app code is null.
        Assert.Equal("http://localhost:6000", FileConst.ResolveEFileUrl());

        Environment.SetEnvironmentVariable("Attachment__BaseUrl", null);
        Environment.SetEnvironmentVariable("Service__EFileUrl", null);
        Environment.SetEnvironmentVariable("Excel__AttachmentAppCode", null);
        Assert.Equal("", FileConst.ResolveEFileUrl());
        Assert.Null(ExcelSetting.AttachmentAppCode);
    }
}
