/*
 * Drives a home page shell. HomePageApplet.InitView either renders a reset-view script for a
 * signed-in user or applies the default log-off rule. Its launch handlers run another applet's
 * InitView through VisualApplet.CallEventProc, identified by a moniker. LaunchAppletByMingleViewId
 * turns an external view id plus a key into a moniker and parameters via LaunchAppletHelpers,
 * which loads the application, inspection or asset record and picks a viewer moniker by product
 * family or asset type. LaunchPage also builds the launched applet and, when it reports a redirect
 * URL, stores redirect data in session and transfers the request. About builds an about-dialog
 * script from assembly metadata and the stored install date.
 */
using System;
using Welririx.UI.Web;
using Welririx.UI.Web.Events;
using Welririx.Core;
using System.ComponentModel;
using System.Linq;
using System.Web.UI.WebControls;
using Welririx.UI.Web.Controls;
using System.Text.RegularExpressions;
using Welririx.Core.AccessControl;
using Welririx.CDR;
using Welririx.AssetManagement;

namespace Welririx.Home
{
  /// <summary>
  /// Page with only an empty constructor; all of its behavior comes from the base Page.
  /// </summary>
  public class HomePage : Page
  {
    public HomePage() 
    {
    }
  }

  public class HomePageApplet : VisualApplet
  {
    public override Result InitView()
    {
      Result result = Welririx.Core.Result.Success;

      // ToUpper makes the name check case-insensitive, so "adminuser" also takes the log-off
      // branch, as does a null CurrentUser.
      if (CurrentUser != null  && CurrentUser.UserName.ToUpper() != "ADMINUSER")
      {
        string monikerName = this.Context.Moniker.MonikerName;
        string instanceID = this.Context.InstanceId;
        // The reset command targets HomePage.aspx under the current page path and carries this
        // applet's moniker and instance id; only its script is rendered, as a view-independent
        // script.
        CmdResetView cmdResetView = new CmdResetView(this.PagePath + "/HomePage.aspx", monikerName, instanceID);
        result = this.Page.AddCommand(new CmdRenderViewIndependentScript(cmdResetView.Script));

        // Incremented on this branch whatever AddCommand returned.
        ReferenceCount++;
      }
      else
      {
        // Replaces, rather than combines with, the initial Success.
        result = base.DefaultLogOffRule();
      }
      
      return result;
    }

    protected override Result InitialLoad()
    {
      return base.InitialLoad();
    }

    /// <summary>
    /// Both arguments are ignored; the result is Success combined with whatever the default log-off
    /// rule reports.
    /// </summary>
    public Result LogOff(string val, string title)
    {
      Result result = Welririx.Core.Result.Success;
      result += DefaultLogOffRule();
      return result;
    }

    public Result LaunchPage(string value, string vid, string[] appletParams)
    {
      // Only the first ';'-separated segment is used as the moniker, e.g. "Some.Applet;extra"
      // gives "Some.Applet"; an empty value gives an empty moniker.
      string[] parameters = value.Split(';');
      string val = parameters[0];

      // These form attributes are set before InitView runs, so they are already in place during
      // that call.
      Page.Form.Attributes["fromMenu"] = "true";
      Page.Form.Attributes["vid"] = vid;

      // Starts empty and is passed by ref, so the id CallEventProc leaves in it is what the
      // context, the session entries and CleanUp below use.
      string instanceId = "";
      Result result = VisualApplet.CallEventProc(ref instanceId, val, "InitView", null, null, Page, null, appletParams);
      if (result.IsSuccess)
      {
        // A second instance is built from the same instance id and moniker only to read its
        // RedirectUrl after InitView succeeded.
        VisualContext context = new VisualContext(null, this.Page, null, instanceId, val, null);
        MethodSet newApplet;
        MethodSet.CreateInstance(context, out newApplet);

        VisualApplet appletBase = newApplet as VisualApplet;
        
        if(appletBase.RedirectUrl!=null && appletBase.RedirectUrl.Length>0)
        {
          // The session records which instance, moniker, view id and page the redirect belongs to,
          // and the last-request entries are refreshed to this instance and the current time.
          Page.Session["Redirect-apid"] = instanceId;
          Page.Session["Redirect-monk"] = val;
          Page.Session["Redirect-vid"] = vid;
          Page.Session["Redirect-page"] = appletBase.RedirectUrl;

          Page.Session[SessionConstants.LastRequestWindowID] = instanceId;
          Page.Session[SessionConstants.LastRequestDateTime] = DateTime.Now;
          
          // preserveForm is false, so the current form collection is not passed to the target
          // page; Server.Transfer ends the current request, so the return below is not reached on
          // this path.
          Page.Server.Transfer(appletBase.RedirectUrl, false);
        }

      }
      else
      {
        // A failed InitView is followed by CleanUp for the same moniker and instance id, and both
        // results are combined.
        result += VisualApplet.CallEventProc(instanceId, val, "CleanUp", null, null, Page, null, new object[] { });
      }
      return result;
    }

    public Result LaunchApplet(string moniker, params object[] parameters)
    {
      // The new applet takes the current page's view id, so it opens in the same view, with the
      // current source id and the given moniker; the parameters go to its InitView unchanged.
      string instanceId = VisualApplet.GetViewId(this.VContext.Page);
      VisualContext newVC = new VisualContext(this.VContext.SourceID, this.VContext.Page, null, null, moniker, null, null, instanceId);

      return VisualApplet.CallEventProc(newVC, "InitView", null, parameters);
    }

    public Result LaunchAppletByMingleViewId(string viewID, params object[] parameters)
    {
      // parameters[0] is the record key for every mapped view id; appletParams starts as the
      // caller's parameters, so they are forwarded unchanged wherever a helper does not replace
      // them.
      Result retResult = Result.Success;
      object[] appletParams = parameters;
      string moniker = "";
      // An unmapped view id leaves the moniker empty, so nothing is launched and Success is
      // returned.
      switch (viewID)
      {
        case "PublicSectorCaseView":
          retResult += LaunchAppletHelpers.GetCDRCaseAppletAndParameters(Convert.ToString(parameters[0]), out moniker, out appletParams);

          break;
        case "PublicSectorInspectionView":
          retResult += LaunchAppletHelpers.GetCDRInspectionAppletAndParameters(Convert.ToString(parameters[0]), out moniker, out appletParams);
          break;
        case "PublicSectorPermitView":
          retResult += LaunchAppletHelpers.GetCDRPermitAppletAndParameters(Convert.ToString(parameters[0]), out moniker, out appletParams);
          break;
        case "PublicSectorReviewView":
          retResult += LaunchAppletHelpers.GetCDRReviewAppletAndParameters(Convert.ToString(parameters[0]), out moniker, out appletParams);
          break;
        case "PublicSectorHearingView":
          retResult += LaunchAppletHelpers.GetCDRHearingAppletAndParameters(Convert.ToString(parameters[0]), out moniker, out appletParams);
          break;
        case "PublicSectorLicenseView":
          retResult += LaunchAppletHelpers.GetCDRLicenseAppletAndParameters(Convert.ToString(parameters[0]), out moniker, out appletParams);
          break;
        case "InspectionOrderView":
          retResult += LaunchAppletHelpers.GetAssetInspectionApplet(Convert.ToString(parameters[0]), out moniker, out appletParams);
          break;
        case "AssetMasterView":
          // This helper yields only a moniker, so appletParams keeps the caller's original
          // parameters.
          retResult += LaunchAppletHelpers.GetAssetViewerApplet(Convert.ToString(parameters[0]), out moniker);
          //use default params to execute init view
          break;
      }
      // A launch happens only when the lookup succeeded and chose a moniker; a loaded record whose
      // product family has no matching case gives an empty moniker and a silent Success.
      if (retResult.IsSuccess && !moniker.IsNullOrWhitespace())
      {
        retResult += LaunchApplet(moniker, appletParams);
      }
      return retResult;
      
    }

    /// <summary>
    /// Home Page Command Handler
    /// </summary>
    public Result MenuClick(string val, string title)
    {
      // The menu value string is parsed by the TypeConverter registered for MenuValue; its
      // ItemValue becomes the moniker, and the current applet's moniker name becomes the source
      // id.
      string instanceId = VisualApplet.GetViewId(this.VContext.Page);
      TypeConverter convert = TypeDescriptor.GetConverter(typeof(MenuValue));
      MenuValue mValue = convert.ConvertFrom(val) as MenuValue;
      VisualContext newVC = new VisualContext(VContext.Moniker.MonikerName, this.VContext.Page, null, null, mValue.ItemValue, null, null, instanceId);

      Result result = VisualApplet.CallEventProc(newVC, "InitView");

      if (result.IsSuccess)
      {
        // The tab title is set for the same view id only after InitView succeeded, and its result
        // replaces the InitView result.
        result = this.VContext.Page.AddCommand(new CmdSetViewTabTitle(title, instanceId));
      }
      return result;
    }

    /// <summary>
    /// The argument is ignored and Success is always returned.
    /// </summary>
    public Result CheckForAlerts(string userConfigId)
    {
      return Result.Success;
    }

    public Result About()
    {
      AssemblyReflector thisAssmRef = AssemblyReflector.GetExecutingAssemblyReflector();
      Version vers = thisAssmRef.AssemblyVersion;
      string product = thisAssmRef.Product;
      // The revision is the last '.'-separated piece of the informational version, e.g.
      // "1.2.3.4567" gives "4567"; a null version gives an empty revision.
      string[] postVersionPieces = thisAssmRef.InformationalVersion == null ? new string[] {""} : thisAssmRef.InformationalVersion.Split('.');
      string rev = postVersionPieces.LastOrDefault();
      string copyright = thisAssmRef.Copyright;

      Match copyrightYearMatch = Regex.Match(copyright, @"(2\d\d\d)"); 
      string yearCopyright = DateTime.Now.Year.ToString();
      if (copyrightYearMatch.Success)
        yearCopyright = copyrightYearMatch.Groups[0].Value;

      // The system information row keyed "version" supplies the install or update time; the line
      // is left out when the load fails or finds no row.
      var versionSysInfo = ServerApplication.NewComponent<ISystemInformation>();
      var dateResult = versionSysInfo.Load<ISystemInformation>(x => x.Key == "version");
      string dates = String.Empty;
      if (dateResult.IsSuccess && !dateResult.IsNoDataFound)
      {
        dates = string.Format("Installed/Updated : {0}<br />", versionSysInfo.AddedDateTime.ToString());
      }

      // The ' + ... + ' pieces close and reopen the JavaScript string, so the browser reads date
      // and revisionNumber from instance.packageInfo.ipsCoreCombined at run time; after this
      // Format no braces remain, so appending to the format below does not disturb it.
      string packageDetails = string.Format("JavaScript Date: ' + {0}.date + '<br /> JavaScript Revision Number: ' + {0}.revisionNumber + '<br /><br />", "instance.packageInfo.ipsCoreCombined"); 

      // Doubled braces are String.Format escapes that produce the literal braces of the JavaScript
      // object; {7} is unquoted, so the year is emitted as a number.
      string aboutJSFormat = @"
                    var viewBody = GetView().$('body');
                    viewBody.css('overflow','hidden');
                    viewBody.inforAboutDialog({{
					productName: '{0}',
					version: '{1}',
                    copyRightYear: {7},
					additionalDetails: 
                    'Revision : {2}\r\n\r\n<br /><br />{6}" + packageDetails + @"<br />' +
                    'Comments : {3}\r\n\r\n<br /><br />Login : {4}\r\n\r\n<br /><br />Data Provider: {5}\r\n\r\n<br /><br />' +    
                    'Browser : ' + navigator.appCodeName + ' ' + navigator.appVersion + '\r\n\r\n<br /><br />'}}).bind('aboutclose', function () {{
					console.log('About was closed');
                    viewBody.css('overflow','visible');
				}});";
      string aboutJS = String.Format(aboutJSFormat, product, vers.ToString(3), rev, thisAssmRef.Description ?? string.Empty, CurrentUser.UserName, CurrentUser.UsersDefaultProvider.Name, dates, yearCopyright);
      return Page.AddCommand(new CmdRenderScript(aboutJS));
    }

  }


  /// <summary>
  /// Each helper assigns its out values first so every path sets them, loads the record behind the
  /// key, and picks a moniker only when the load succeeded and found data.
  /// </summary>
  public static class LaunchAppletHelpers
  {
    /// <summary>
    /// "12-345" gives application id "12" and key "345"; any other number of '-' parts, such as
    /// "12" or "1-2-3", leaves both empty.
    /// </summary>
    public static void ParseCombinedId( string combinedID, out string applicationID, out string primaryKey )
    { 
      
        primaryKey = "";
        applicationID = "";
        string[] keys = combinedID.Split('-');
        if (keys.Length == 2)
        {
          applicationID = keys[0];
          primaryKey = keys[1];
        } 
    }
    public static Result GetCDRInspectionAppletAndParameters(string combinedID, out string applet, out object[] appletParams)
    {

      applet = "";
      string primaryKey = "";
      string applicationID = "";
      ParseCombinedId(combinedID, out applicationID, out primaryKey);
      // The raw key string is the single applet parameter and is set before loading, so it is
      // returned even when the load fails.
      appletParams = new object[] { primaryKey };
      var app = ServerApplication.NewComponent<IApplication>();
      // An id that did not split into two parts leaves applicationID empty, and Convert.ToInt32
      // then throws FormatException instead of returning a failed Result.
      app.ApplicationKey = Convert.ToInt32(applicationID);
      Result result = app.LoadByKey();
      if (result.IsSuccess && !result.IsNoDataFound)
      {
          // Product families without a case here leave the moniker empty.
          switch (app.CDRProductFamily)
          {
              case Welririx.CDR.CDRProductFamily.Permitting:
                  applet = "Welririx.CDR.Building.BldgInspectionViewerApplet";
                  break;
              case Welririx.CDR.CDRProductFamily.Use:
                  applet = "Welririx.CDR.Use.UseInspectionViewerApplet";
                  break;
              case Welririx.CDR.CDRProductFamily.Planning:
                  applet = "Welririx.CDR.Planning.PlanInspectionViewerApplet";
                  break;
              case Welririx.CDR.CDRProductFamily.Project:
                  applet = "Welririx.CDR.Project.ProjInspectionViewerApplet";
                  break;
              case Welririx.CDR.CDRProductFamily.TradeLicense:
                  applet = "Welririx.CDR.TradeLicense.TradeInspectionViewerApplet";
                  break;
              case Welririx.CDR.CDRProductFamily.CodeEnforcement:
                  applet = "Welririx.CDR.CodeEnforcement.CaseInspectionViewerApplet";
                  break;
              case Welririx.CDR.CDRProductFamily.BusinessLicense:
                  applet = "Welririx.CDR.BusinessLicense.LicenseInspectionViewerApplet";
                  break;
          }

      }

      return result;
    }

    /// <summary>
    /// The whole string is the application key; the parameter defaults to 1 and becomes the
    /// product-family application key once the record loads, and the moniker is the code
    /// enforcement case viewer whatever the family.
    /// </summary>
    public static Result GetCDRCaseAppletAndParameters(string applicationKey, out string applet, out object[] appletParams)
    {
      applet = "";
      var app = ServerApplication.NewComponent<IApplication>();
      app.ApplicationKey = Convert.ToInt32(applicationKey);
      Result result = app.LoadByKey();
      appletParams = new object[] { 1 };
      if (result.IsSuccess && !result.IsNoDataFound)
      {
        appletParams = new object[] { app.CDRProductFamilyApplicationKey };
        applet = "Welririx.CDR.CodeEnforcement.CaseViewerApplet";
      }
      
      return result;
    }

    /// <summary>
    /// Same load and parameter pattern as the case lookup, with the moniker chosen by product
    /// family; BusinessLicense has no case here.
    /// </summary>
    public static Result GetCDRPermitAppletAndParameters(string applicationKey, out string applet, out object[] appletParams)
    {
      applet = "";
      var app = ServerApplication.NewComponent<IApplication>();
      app.ApplicationKey = Convert.ToInt32(applicationKey);
      Result result = app.LoadByKey();
      appletParams = new object[] { 1 };
      if (result.IsSuccess && !result.IsNoDataFound)
      {
        appletParams = new object[] { app.CDRProductFamilyApplicationKey };
        switch (app.CDRProductFamily)
        {
          case Welririx.CDR.CDRProductFamily.Permitting:
            applet = "Welririx.CDR.Building.BldgApplicationViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.Use:
            applet = "Welririx.CDR.Use.UseApplicationViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.Planning:
            applet = "Welririx.CDR.Planning.PlanApplicationViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.Project:
            applet = "Welririx.CDR.Project.ProjApplicationViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.TradeLicense:
            applet = "Welririx.CDR.TradeLicense.TradeApplicationViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.CodeEnforcement:
            applet = "Welririx.CDR.CodeEnforcement.CaseApplicationViewerApplet";
            break;
        }

      }
      return result;
    }

    /// <summary>
    /// Only BusinessLicense and TradeLicense map to a viewer; other families leave the moniker
    /// empty.
    /// </summary>
    public static Result GetCDRLicenseAppletAndParameters(string applicationKey, out string applet, out object[] appletParams)
    {
      applet = "";
      var app = ServerApplication.NewComponent<IApplication>();
      app.ApplicationKey = Convert.ToInt32(applicationKey);
      Result result = app.LoadByKey();
      appletParams = new object[] { 1 };
      if (result.IsSuccess && !result.IsNoDataFound)
      {
        appletParams = new object[] { app.CDRProductFamilyApplicationKey };
        switch (app.CDRProductFamily)
        {
          case Welririx.CDR.CDRProductFamily.BusinessLicense:
            applet = "Welririx.CDR.BusinessLicense.BusinessLicenseViewerApplet";
            break;

          case Welririx.CDR.CDRProductFamily.TradeLicense:
            applet = "Welririx.CDR.TradeLicense.TradeLicenseViewerApplet";
            break;
        }

      }
      return result;
    }

    /// <summary>
    /// Follows the inspection lookup: the combined id is split, the key is the parameter, and the
    /// family picks a review viewer.
    /// </summary>
    public static Result GetCDRReviewAppletAndParameters(string combinedID, out string applet, out object[] appletParams)
    {

      applet = "";
      string primaryKey = "";
      string applicationID = "";
      ParseCombinedId(combinedID, out applicationID, out primaryKey);
      appletParams = new object[] { primaryKey };
      var app = ServerApplication.NewComponent<IApplication>();
      app.ApplicationKey = Convert.ToInt32(applicationID);
      Result result = app.LoadByKey();
      if (result.IsSuccess && !result.IsNoDataFound)
      {
        switch (app.CDRProductFamily)
        {
          case Welririx.CDR.CDRProductFamily.Permitting:
            applet = "Welririx.CDR.Building.BldgReviewViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.Use:
            applet = "Welririx.CDR.Use.UseReviewViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.Planning:
            applet = "Welririx.CDR.Planning.PlanReviewViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.Project:
            applet = "Welririx.CDR.Project.ProjReviewViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.TradeLicense:
            applet = "Welririx.CDR.TradeLicense.TradeReviewViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.CodeEnforcement:
            applet = "Welririx.CDR.CodeEnforcement.CaseReviewViewerApplet";
            break;
          case Welririx.CDR.CDRProductFamily.BusinessLicense:
            applet = "Welririx.CDR.BusinessLicense.LicenseReviewViewerApplet";
            break;
        }

      }
      return result;
    }

    /// <summary>
    /// Only Planning and CodeEnforcement map to a hearing viewer.
    /// </summary>
    public static Result GetCDRHearingAppletAndParameters(string combinedID, out string applet, out object[] appletParams)
    {

      applet = "";
      string primaryKey = "";
      string applicationID = "";
      ParseCombinedId(combinedID, out applicationID, out primaryKey);
      appletParams = new object[] { primaryKey };
      var app = ServerApplication.NewComponent<IApplication>();
      app.ApplicationKey = Convert.ToInt32(applicationID);
      Result result = app.LoadByKey();
      if (result.IsSuccess && !result.IsNoDataFound)
      {
        switch (app.CDRProductFamily)
        {
          case Welririx.CDR.CDRProductFamily.Planning:
            applet = "Welririx.CDR.Planning.HearingInfoViewerApplet";
            break;

          case Welririx.CDR.CDRProductFamily.CodeEnforcement:
            applet = "Welririx.CDR.CodeEnforcement.HearingInfoViewerApplet";
            break;
        }

      }
      return result;
    }

    /// <summary>
    /// The combined id is "assetType-inspectionNumber", and the inspection must match both values.
    /// </summary>
    public static Result GetAssetInspectionApplet(string combinedID, out string applet, out object[] appletParams)
    {
      
      applet = "";
      string key = "";
      string assetType = "";
      ParseCombinedId(combinedID, out assetType, out key);
      appletParams = new object[] { key };
      var inspection = ServerApplication.NewComponent<IAssetInspection>();
      int intKey = Converter.CastToInt(key);
      int assetTypeKey = Converter.CastToInt(assetType);
      Result result = inspection.Load<IAssetInspection>(x => x.InspectionNumber == intKey && x.AssetType.AssetType == assetTypeKey);

      if (result.IsSuccess && !result.IsNoDataFound)
      {
        // The moniker comes from the loaded inspection's asset type and inspection source code.
        applet = BaseClassUtil.GetAssetInspectionAppletMoniker(inspection.AssetType.AssetType, inspection.InspectionSource.Code);
      }

      return result;
    }

    /// <summary>
    /// The key is the asset's primary key and the moniker is its asset type's ViewerMoniker; no
    /// parameters are returned, so the caller keeps its own.
    /// </summary>
    public static Result GetAssetViewerApplet(string key, out string applet)
    {
      applet = "";
      Result result = Result.Success;
      var asset = ServerApplication.NewComponent<IAsset>();
      asset.PrimaryKey = Converter.CastToInt(key);
      result += asset.LoadByKey();
      if(result.IsSuccess && !result.IsNoDataFound)
      {
        applet = asset.AssetType.ViewerMoniker;
      }
      return result;
    }
  }
}
