// Stand-in for the suite's other modules' record components (Welririx.CDR, Welririx.AssetManagement):
// their rows are read from the data file, the stand-in for the suite's database.
using System.ComponentModel.DataAnnotations;
using Welririx.Core;

namespace Welririx.CDR
{
  public enum CDRProductFamily { Permitting, Use, Planning, Project, TradeLicense, CodeEnforcement, BusinessLicense }

  public interface IApplication : IComponent
  {
    int ApplicationKey { get; set; }
    CDRProductFamily CDRProductFamily { get; }
    int CDRProductFamilyApplicationKey { get; }
  }

  public class Application : Component, IApplication
  {
    [Key]
    public int ApplicationKey { get; set; }
    public CDRProductFamily CDRProductFamily { get; set; }
    public int CDRProductFamilyApplicationKey { get; set; }
  }
}

namespace Welririx.AssetManagement
{
  public class AssetTypeInfo
  {
    public int AssetType { get; set; }
    public string ViewerMoniker { get; set; }
  }

  public class InspectionSource
  {
    public string Code { get; set; }
  }

  public interface IAsset : IComponent
  {
    int PrimaryKey { get; set; }
    AssetTypeInfo AssetType { get; }
  }

  public class Asset : Component, IAsset
  {
    [Key]
    public int PrimaryKey { get; set; }
    public AssetTypeInfo AssetType { get; set; }
  }

  public interface IAssetInspection : IComponent
  {
    int InspectionNumber { get; }
    AssetTypeInfo AssetType { get; }
    InspectionSource InspectionSource { get; }
  }

  public class AssetInspection : Component, IAssetInspection
  {
    public int InspectionNumber { get; set; }
    public AssetTypeInfo AssetType { get; set; }
    public InspectionSource InspectionSource { get; set; }
  }

  /// <summary>A row that names the viewer applet of an asset type's inspections from one inspection source.</summary>
  public class AssetInspectionApplet : Component
  {
    public int AssetType { get; set; }
    public string SourceCode { get; set; }
    public string Moniker { get; set; }
  }

  public static class BaseClassUtil
  {
    public static string GetAssetInspectionAppletMoniker(int assetType, string sourceCode)
    {
      AssetInspectionApplet row = new AssetInspectionApplet();
      return row.Load<AssetInspectionApplet>(x => x.AssetType == assetType && x.SourceCode == sourceCode).IsNoDataFound ? "" : row.Moniker;
    }
  }
}
