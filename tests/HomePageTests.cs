/*
 * These tests drive the home page applet's event procedures through one in-process Host and check
 * the text of each rendered page. They check the scripts that the applets render, messages written
 * ahead of the page, and failure texts in the form "moniker.method(args) failed: reason". xUnit
 * creates a new class instance for each test, so the constructor runs before every test. It drops
 * the session cookie, so each test begins with a fresh session and no signed-in user. The Host
 * itself is created once, because it is static, and every test shares it.
 */
using System;
using Welririx.Home;
using Xunit;

namespace Welririx.Tests
{
  public class HomePageTests
  {
    const string Monikers = "Welririx.Tests.";
    /// <summary>
    /// The Host is static because setting up a hosted application domain is costly. Tests keep
    /// apart only through the new session that the constructor starts.
    /// </summary>
    static readonly Host host = Host.Create();

    public HomePageTests()
    {
      host.NewSession();
    }

    [Fact]
    public void HomeViewOfASignedInUserResetsTheViewToTheHomePage()
    {
      // The apid is matched as 32 hex digits because a new instance id is a Guid formatted with
      // "N", which has no dashes.
      Assert.Matches("window.location.href = \"/HomePage.aspx\\?monk=Welririx.Home.HomePageApplet&apid=[0-9a-f]{32}\"", host.Event("InitView", "&user=alice"));
    }

    [Fact]
    public void HomeViewOfNobodyOrTheAdminUserLogsOff()
    {
      Assert.DoesNotContain("window.location", host.Event("InitView", ""));
      Assert.DoesNotContain("window.location", host.Event("InitView", "&user=AdminUser"));
      // With no user, or after AdminUser's home view, About is expected to fail because no
      // signed-in user is left in the session.
      Assert.Contains("About() failed", host.Event("About", ""));
    }

    [Fact]
    public void LogOffEndsTheSession()
    {
      host.Event("InitView", "&user=bob");
      host.Event("LogOff", "");
      Assert.Contains("About() failed", host.Event("About", ""));
    }

    [Fact]
    public void CheckForAlertsSucceeds()
    {
      // The page writes a result message ahead of its markup only on failure or when the message
      // is not empty. Starting with the doctype therefore means the call succeeded with no
      // message. "7" is sent as the single arg field.
      Assert.StartsWith("<!DOCTYPE", host.Event("CheckForAlerts", "&user=bob", "7"));
    }

    [Fact]
    public void AboutShowsTheModuleTheUserAndTheInstallDate()
    {
      string page = host.Event("About", "&user=carol");
      // The install date is turned into text by string concatenation with the current culture, so
      // the page must format it the same way to match.
      foreach (string expected in new[] { "productName: 'Welririx Home'", "version: '4.1.2'", "copyRightYear: 2019", "Revision : 318", "Comments : Home page of the Welririx web suite",
        "Login : carol", "Data Provider: Data.xml", "Installed/Updated : " + new DateTime(2023, 11, 5, 8, 0, 0) })
        Assert.Contains(expected, page);
    }

    /// <summary>
    /// The view name and the record id are sent as two arg fields, in that order.
    /// </summary>
    static string Mingle(string query, params string[] args)
    {
      return host.Event("LaunchAppletByMingleViewId", query, args);
    }

    [Fact]
    public void RecordViewerOpensWithTheFamilysApplicationKey()
    {
      // Application 1 should open its viewer with the family's application key, 501, not with 1
      // itself.
      Assert.Contains("shown BldgApplicationViewerApplet [501] in v1", Mingle("&vid=v1", "PublicSectorPermitView", "1"));
    }

    [Fact]
    public void RecordViewerOfOtherFamiliesAndViews()
    {
      // "2-34" is split at the dash, and only 34 reaches the viewer's InitView, as the failure
      // text shows.
      Assert.Contains("Welririx.CDR.CodeEnforcement.CaseInspectionViewerApplet.InitView(34) failed", Mingle("", "PublicSectorInspectionView", "2-34"));
      Assert.Contains("shown InspectionViewerApplet [77] in v2", Mingle("&vid=v2", "InspectionOrderView", "4-77"));
      Assert.Contains("shown ShowApplet [10] in v3", Mingle("&vid=v3", "AssetMasterView", "10"));
    }

    [Fact]
    public void RecordViewerLaunchesNothingWithoutRowViewOrViewer()
    {
      // "No Application found." is the message of a Load that matched no row. It is written ahead
      // of the page because it is not empty.
      Assert.StartsWith("No Application found.<!DOCTYPE", Mingle("", "PublicSectorCaseView", "99"));
      Assert.StartsWith("No AssetInspection found.<!DOCTYPE", Mingle("", "InspectionOrderView", "4-78"));
      Assert.StartsWith("<!DOCTYPE", Mingle("", "NoSuchView", "1"));
      Assert.StartsWith("<!DOCTYPE", Mingle("", "PublicSectorLicenseView", "1"));
    }

    [Fact]
    public void CombinedIdSplitsOnlyWithOneDash()
    {
      string applicationId, primaryKey;
      LaunchAppletHelpers.ParseCombinedId("12-34", out applicationId, out primaryKey);
      Assert.Equal("12|34", applicationId + "|" + primaryKey);
      LaunchAppletHelpers.ParseCombinedId("12-34-5", out applicationId, out primaryKey);
      // More than one dash splits nothing, and both outputs come back empty.
      Assert.Equal("|", applicationId + "|" + primaryKey);
    }

    [Fact]
    public void MenuClickOpensTheItemsAppletAndTitlesItsView()
    {
      string page = host.Event("MenuClick", "&vid=m1", Monikers + "ShowApplet", "Permits");
      Assert.Contains("shown ShowApplet [] in m1", page);
      Assert.Contains("[\"m1\"] = document.title = \"Permits\"", page);
      // An empty moniker gives no applet, so InitView fails and no title command is rendered.
      string failed = host.Event("MenuClick", "&vid=m2", "", "Permits");
      Assert.Contains(".InitView() failed", failed);
      Assert.DoesNotContain("document.title", failed);
    }

    [Fact]
    public void LaunchAppletOpensItWithTheParametersInTheView()
    {
      Assert.Contains("shown ShowApplet [a,b] in l1", host.Event("LaunchApplet", "&vid=l1", Monikers + "ShowApplet", "a", "b"));
    }

    [Fact]
    public void LaunchPageMarksTheFormAndOpensTheApplet()
    {
      string page = host.Event("LaunchPage", "", Monikers + "ShowApplet;menu", "p1", "x");
      Assert.Contains("fromMenu=\"true\" vid=\"p1\"", page);
      // The applet's instance id is a new 32-digit id, not the p1 sent as an argument.
      Assert.Matches("shown ShowApplet \\[x\\] in [0-9a-f]{32}", page);
    }

    [Fact]
    public void LaunchPageTransfersToTheAppletsRedirectUrl()
    {
      // The \1 backreference requires the redirect's apid to equal the LastRequestWindowID that
      // Target.aspx prints last.
      Assert.Matches("^target ([0-9a-f]{32})\\|Welririx.Tests.RedirectApplet\\|p2\\|~/Target.aspx\\|\\1$", host.Event("LaunchPage", "", Monikers + "RedirectApplet", "p2"));
    }

    [Fact]
    public void LaunchPageCleansUpWhenTheAppletFails()
    {
      string page = host.Event("LaunchPage", "", "No.Such.Applet", "p3");
      Assert.Contains("No.Such.Applet.InitView() failed", page);
      Assert.Contains("No.Such.Applet.CleanUp() failed", page);
    }
  }
}
