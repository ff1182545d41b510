/*
 * Runs the application inside its own ASP.NET application domain, built from a temporary copy of
 * the test output, and sends it requests as if from one browser. Create copies the assemblies,
 * pages, config and data into a new folder and returns a proxy, because Host is a
 * MarshalByRefObject. Event turns an event name and its arguments into a HomePage.aspx query, and
 * Get runs that query through HttpRuntime and waits until the request ends. The session cookie
 * that a response sets is stored and sent back with each later request until NewSession clears it.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Welririx.Core;
using Welririx.UI.Web;
using Welririx.UI.Web.Events;

namespace Welririx.Tests
{
  /// <summary>Hosts a copy of the application (HomePage.aspx, Web.config, the test's Data.xml) in-process; one cookie, one session.</summary>
  public class Host : MarshalByRefObject
  {
    /// <summary>
    /// Holds the name=value part of the last Set-Cookie header. Null means the next request has no
    /// session yet.
    /// </summary>
    string cookie;

    public static Host Create()
    {
      // A folder with a new random name keeps each run's copy of the application apart from the
      // others.
      string output = AppDomain.CurrentDomain.BaseDirectory, root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(root, "bin"));
      Directory.CreateDirectory(Path.Combine(root, "App_Data"));
      // ApplicationHost loads the Host type from the bin folder of the physical root, so every
      // assembly must be copied there.
      foreach (string dll in Directory.GetFiles(output, "*.dll"))
        File.Copy(dll, Path.Combine(root, "bin", Path.GetFileName(dll)));
      File.Copy(Path.Combine(output, "HomePage.aspx"), Path.Combine(root, "HomePage.aspx"));
      File.Copy(Path.Combine(output, "Web.config"), Path.Combine(root, "Web.config"));
      File.Copy(Path.Combine(output, "Data.xml"), Path.Combine(root, "App_Data", "Data.xml"));
      // Target.aspx prints the session values that a redirect leaves behind, separated by "|", for
      // the redirect test to match.
      File.WriteAllText(Path.Combine(root, "Target.aspx"), "<%@ Page Language=\"C#\" %>target <%= Session[\"Redirect-apid\"] %>|<%= Session[\"Redirect-monk\"] %>|<%= Session[\"Redirect-vid\"] %>|<%= Session[\"Redirect-page\"] %>|<%= Session[\"LastRequestWindowID\"] %>");
      return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", root);
    }

    public void NewSession()
    {
      cookie = null;
    }

    /// <summary>An event procedure of the home page applet; each argument is one arg field.</summary>
    public string Event(string evt, string query, params string[] args)
    {
      // Each argument is URL-encoded and sent as a repeated arg field, so the page reads the
      // arguments back in order.
      foreach (string arg in args)
        query += "&arg=" + HttpUtility.UrlEncode(arg);
      return Get("monk=Welririx.Home.HomePageApplet&evt=" + evt + query);
    }

    public string Get(string query)
    {
      StringWriter output = new StringWriter();
      Request request = new Request(this, query, output);
      // ProcessRequest can return before the request has finished. Waiting for EndOfRequest makes
      // sure the output is complete before it is read.
      HttpRuntime.ProcessRequest(request);
      request.Done.WaitOne();
      return output.ToString();
    }

    class Request : SimpleWorkerRequest
    {
      readonly Host host;
      public readonly ManualResetEvent Done = new ManualResetEvent(false);

      public Request(Host host, string query, TextWriter output) : base("HomePage.aspx", query, output)
      {
        this.host = host;
      }

      public override string GetKnownRequestHeader(int index)
      {
        // Every request sends the stored cookie, which keeps all requests in the same session.
        return index == HeaderCookie ? host.cookie : base.GetKnownRequestHeader(index);
      }

      public override void SendKnownResponseHeader(int index, string value)
      {
        // Only the name=value part of the cookie is kept, and a later Set-Cookie replaces an
        // earlier one.
        if (index == HeaderSetCookie)
          host.cookie = value.Split(';')[0];
      }

      public override void EndOfRequest()
      {
        Done.Set();
      }
    }
  }

  /// <summary>An applet of another module: shows what it was opened with and in which view.</summary>
  public class ShowApplet : VisualApplet
  {
    public override Result InitView()
    {
      return InitView(new object[0]);
    }

    public Result InitView(params object[] args)
    {
      // Renders "shown <type name> [<args joined by commas>] in <instance id>", the text that the
      // tests match.
      return Page.AddCommand(new CmdRenderScript(string.Format("shown {0} [{1}] in {2}", GetType().Name, string.Join(",", args), Context.InstanceId)));
    }
  }

  /// <summary>
  /// Shows its records the same way as ShowApplet, under its own type name.
  /// </summary>
  public class InspectionViewerApplet : ShowApplet
  {
  }

  /// <summary>An applet whose view is another page.</summary>
  public class RedirectApplet : VisualApplet
  {
    public override Result InitView()
    {
      RedirectUrl = "~/Target.aspx";
      return Result.Success;
    }
  }
}

namespace Welririx.CDR.Building
{
  /// <summary>
  /// This namespace gives the applet the full name that is looked up by moniker, since applets are
  /// found by their full type name.
  /// </summary>
  public class BldgApplicationViewerApplet : Welririx.Tests.ShowApplet
  {
  }
}
