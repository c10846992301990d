/*
 * Holds the shared string constants of the Excel import and export code: separators, the
 * English-name keys that ConfigReader looks for in config sheets, and absolute file paths for
 * uploads and workbook templates. Every path is built by appending a backslash-separated relative
 * path to Directory.GetCurrentDirectory(). Because the fields are static readonly, that directory
 * is read once, when the class is first initialised, and later changes to the current directory do
 * not move these paths. Most template fields come in pairs, a plain file and a ...Result.xlsx file
 * in the same folder.
 */
using System.IO;

namespace BribeVik.Framework.Excel;
public static class ImportConst
{

    /// <summary>
    /// Comma and Semicolon are one-character separator strings, shared as static readonly fields
    /// instead of consts.
    /// </summary>
    public static readonly string Comma = ",";

    public static readonly string Semicolon = ";";

    /// <summary>
    /// Matched exactly against the English-name column by ConfigReader. This entry's integer value
    /// becomes the SheetIndex of every entry on the same config sheet, and Read throws unless each
    /// config sheet has exactly one such entry.
    /// </summary>
    public static readonly string SheetDataIndex = "SheetDataIndex";

    /// <summary>
    /// CheckConfigs rejects any config sheet that has no entry with this English name.
    /// </summary>
    public static readonly string DtoClassName = "DtoClassName";

    /// <summary>
    /// CheckConfigs also requires this entry on every config sheet; ConfigReader leaves it out of
    /// the column map, so its row number is never taken for a column.
    /// </summary>
    public static readonly string FirstDataRowIndex = "FirstDataRowIndex";

    /// <summary>
    /// Used exactly as spelled: the English-name cell must hold this string to match. Like the two
    /// keys above, it is left out of the column map and out of the maximum column.
    /// </summary>
    public static readonly string ErrorCoumnIndex = "ErrorCoumnIndex";

    /// <summary>
    /// Ends with a separator, so a file name can be appended directly without adding one.
    /// </summary>
    public static readonly string UpLoadPath = Directory.GetCurrentDirectory() + "\\wwwroot\\UpLoad\\";

    /// <summary>
    /// Error subfolder under UpLoadPath, also ending with a separator so a file name can be
    /// appended.
    /// </summary>
    public static readonly string UpLoadErrorPath = Directory.GetCurrentDirectory() + "\\wwwroot\\UpLoad\\Error\\";

    /// <summary>
    /// The template fields below are full file paths under wwwroot\ExcelTemplate, grouped by
    /// subfolder; this first block is the MasterData folder.
    /// </summary>
    public static readonly string CustomerTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Customer.xlsx";

    public static readonly string CarrierTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Carrier.xlsx";

    public static readonly string FactoryTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Factory.xlsx";

    public static readonly string MaterialPackageTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\MaterialPackage.xlsx";

    public static readonly string MaterialPackageResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\MaterialPackageResult.xlsx";

    public static readonly string GLMaterialPackageTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\GLMaterialPackage.xlsx";

    public static readonly string VendorTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Vendor.xlsx";

    public static readonly string VehicleTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Vehicle.xlsx";

    public static readonly string DriverTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Driver.xlsx";

    /// <summary>
    /// Plan folder: the taking and loading templates, each with a Result counterpart.
    /// </summary>
    public static readonly string TakingPlanTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Plan\\TakingPlan.xlsx";

    public static readonly string TakingPlanResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Plan\\TakingPlanResult.xlsx";

    public static readonly string LoadingPlanTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Plan\\LoadingPlan.xlsx";

    public static readonly string LoadingPlanResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Plan\\LoadingPlanResult.xlsx";

    /// <summary>
    /// Order folder; ManualOrderExportTemplatePath further down also points into this folder,
    /// although it is declared among the report paths.
    /// </summary>
    public static readonly string OrderTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\Order.xlsx";

    public static readonly string OrderSingleTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\OrderSingle.xlsx";

    public static readonly string OrderResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\OrderResult.xlsx";

    public static readonly string ManualOrderResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\ManualOrderResult.xlsx";

    public static readonly string BackOrderResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\BackOrderResult.xlsx";

    public static readonly string BackOrderTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\BackOrder.xlsx";

    public static readonly string ArriveReceiveOrderResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\ArriveReceiveOrderResult.xlsx";

    /// <summary>
    /// Load folder templates, the taking and arrive ones each paired with a Result file.
    /// </summary>
    public static readonly string LoadResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Load\\LoadResult.xlsx";

    public static readonly string TakingLoadTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Load\\TakingLoad.xlsx";

    public static readonly string TakingLoadResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Load\\TakingLoadResult.xlsx";

    public static readonly string ArriveLoadTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Load\\ArriveLoad.xlsx";

    public static readonly string ArriveLoadResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Load\\ArriveLoadResult.xlsx";

    /// <summary>
    /// Report paths sit one level deeper, in the Report\Order, Report\Load, Report\Settle,
    /// Report\other and Report\Reconcile folders.
    /// </summary>
    public static readonly string OrderTrackingAllTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Order\\OrderTrackingAll.xlsx";

    public static readonly string OrderDetailTrackingAllTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Order\\OrderDetailTrackingAll.xlsx";

    public static readonly string CarrierLoadTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\CarrierLoad.xlsx";

    public static readonly string CarrierLoadOrderTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\CarrierLoadOrder.xlsx";

    public static readonly string CarrierLoadOrderDetailTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\CarrierLoadOrderDetail.xlsx";

    public static readonly string OrderProfitLossTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Settle\\OrderProfitLoss.xlsx";
    /// <summary>
    /// Points at ManualOrderDetail.xlsx in the Order folder, so the field name and the file name
    /// differ.
    /// </summary>
    public static readonly string ManualOrderExportTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Order\\ManualOrderDetail.xlsx";

    public static readonly string LoadLifeTrackingExportTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\LoadLifeTracking.xlsx";

    public static readonly string FirstMaterialPackageTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\other\\FirstMaterialPackage.xlsx";

    /// <summary>
    /// Cusservice folder, which several fields further down also use.
    /// </summary>
    public static readonly string OrderExceptionTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\OrderException.xlsx";

    public static readonly string LocalizedLoadTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\LocalizedLoad.xlsx";

    public static readonly string LoadTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\Load.xlsx";

    public static readonly string LoadOrderTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\LoadOrder.xlsx";

    public static readonly string LoadOrderDetailTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Load\\LoadOrderDetail.xlsx";

    public static readonly string OrderOddTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\OrderOdd.xlsx";

    public static readonly string UploadOddCheckedPath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\UploadOddChecked.xlsx";

    /// <summary>
    /// Has no TemplatePath suffix but is built like the other template paths; LoadOdd and
    /// BatchOrderOddSearch follow the same pattern.
    /// </summary>
    public static readonly string OrderOddAudited = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\OrderOddAudited.xlsx";

    public static readonly string LoadOdd = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\LoadOdd.xlsx";

    public static readonly string CarrierOrderDetailReconcileTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Report\\Reconcile\\CarrierOrderDetailReconcile.xlsx";

    public static readonly string BatchOrderOddSearch = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\BatchOrderOddSearch.xlsx";

    public static readonly string TakingPlanTrackingResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\TakingPlanTrackingResult.xlsx";

    public static readonly string LoadTrackingResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\LoadTrackingResult.xlsx";

    public static readonly string OrderTrackingResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Cusservice\\OrderTrackingResult.xlsx";

    /// <summary>
    /// Pre folder: the Net, NetType and Warehouse templates, each with a Result counterpart.
    /// </summary>
    public static readonly string NetTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Pre\\Net.xlsx";

    public static readonly string NetTypeTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Pre\\NetType.xlsx";

    public static readonly string NetResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Pre\\NetResult.xlsx";

    public static readonly string NetTypeResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Pre\\NetTypeResult.xlsx";

    public static readonly string WarehouseResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Pre\\WarehouseResult.xlsx";

    public static readonly string WarehouseTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\Pre\\Warehouse.xlsx";

    /// <summary>
    /// Back in the MasterData folder for the vehicle type, vehicle length and project pairs.
    /// </summary>
    public static readonly string VehicleTypeResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\VehicleTypeResult.xlsx";

    public static readonly string VehicleTypeTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\VehicleType.xlsx";

    public static readonly string VehicleLengthResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\VehicleLengthResult.xlsx";

    public static readonly string VehicleLengthTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\VehicleLength.xlsx";

    public static readonly string ProjectResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\ProjectResult.xlsx";

    public static readonly string ProjectTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\Project.xlsx";

    /// <summary>
    /// Assembled from separate literals; each \\\\ literal puts two backslash characters into the
    /// string, so these eight paths have doubled separators between segments.
    /// </summary>
    public static readonly string TransportTypeTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "TransportType.xlsx";

    public static readonly string TransportTypeResultTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "TransportTypeResult.xlsx";

    public static readonly string OrderCancelTypeTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "OrderCancelType.xlsx";

    public static readonly string OrderCancelTypeResultTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "OrderCancelTypeResult.xlsx";

    public static readonly string OrderExceptionTypeTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "OrderExceptionType.xlsx";

    public static readonly string OrderExceptionTypeResultTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "OrderExceptionTypeResult.xlsx";

    public static readonly string OddCheckTypeTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "OddCheckType.xlsx";

    public static readonly string OddCheckTypeResultTemplatePath = Directory.GetCurrentDirectory() + "\\\\" + "wwwroot\\\\" + "ExcelTemplate\\\\" + "MasterData\\\\" + "OddCheckTypeResult.xlsx";

    /// <summary>
    /// MasterData Result files for the entities whose plain templates are declared at the top of
    /// the class.
    /// </summary>
    public static readonly string CustomerResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\CustomerResult.xlsx";

    public static readonly string FactoryResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\FactoryResult.xlsx";

    public static readonly string VendorResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\VendorResult.xlsx";

    public static readonly string CarrierResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\CarrierResult.xlsx";

    public static readonly string VehicleResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\VehicleResult.xlsx";

    public static readonly string DriverResultTemplatePath = Directory.GetCurrentDirectory() + "\\wwwroot\\ExcelTemplate\\MasterData\\DriverResult.xlsx";
}
