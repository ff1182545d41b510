// Stand-in for the suite's web framework (Welririx.UI.Web): a page that hands the request's event to an applet,
// applet instances kept in the session, the client commands that pages render, and the menu's value type.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.UI.Web.Events;

namespace Welririx.UI.Web
{
  /// <summary>Hands the request's event (evt, its arguments arg) to the applet (monk, apid); user signs in.</summary>
  public class Page : System.Web.UI.Page
  {
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      if (Request["user"] != null)
        Session[SessionConstants.UserName] = Request["user"];
      if (Request["evt"] == null)
        return;
      string apid = Request["apid"];
      Result result = VisualApplet.CallEventProc(ref apid, Request["monk"], Request["evt"], null, null, this, null, Request.Params.GetValues("arg") ?? new string[0]);
      if (!result.IsSuccess || result.Message != "")
        Response.Write(HttpUtility.HtmlEncode(result.Message));
    }

    public Result AddCommand(Command command)
    {
      ClientScript.RegisterStartupScript(GetType(), command.Script, command.Script, true);
      return Result.Success;
    }
  }

  public static class SessionConstants
  {
    public const string LastRequestWindowID = "LastRequestWindowID";
    public const string LastRequestDateTime = "LastRequestDateTime";
    internal const string UserName = "UserName";
  }

  public class Moniker
  {
    public Moniker(string monikerName)
    {
      MonikerName = monikerName;
    }

    public string MonikerName { get; }
  }

  public class VisualContext
  {
    public VisualContext(string sourceId, Page page, object owner, string instanceId, string moniker, object data)
    {
      SourceID = sourceId;
      Page = page;
      InstanceId = instanceId;
      Moniker = new Moniker(moniker);
    }

    public VisualContext(string sourceId, Page page, object owner, object parent, string moniker, object data, object state, string instanceId)
      : this(sourceId, page, owner, instanceId, moniker, data) { }

    public string SourceID { get; }
    public Page Page { get; }
    public Moniker Moniker { get; }
    public string InstanceId { get; internal set; }
  }

  public abstract class MethodSet
  {
    public VisualContext Context { get; private set; }

    protected virtual Result InitialLoad()
    {
      return Result.Success;
    }

    /// <summary>The applet of the context's moniker and instance id, kept in the session; a new one gets a new id when it has none.</summary>
    public static Result CreateInstance(VisualContext context, out MethodSet instance)
    {
      instance = null;
      Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(context.Moniker.MonikerName)).FirstOrDefault(t => t != null && t.IsSubclassOf(typeof(MethodSet)));
      if (type == null)
        return new Result(false, "no applet " + context.Moniker.MonikerName + " is loaded");
      if (string.IsNullOrEmpty(context.InstanceId))
        context.InstanceId = Guid.NewGuid().ToString("N");
      string key = SessionKey(context);
      instance = context.Page.Session[key] as MethodSet;
      bool isNew = instance == null;
      if (isNew)
        context.Page.Session[key] = instance = (MethodSet)Activator.CreateInstance(type);
      instance.Context = context;
      return isNew ? instance.InitialLoad() : Result.Success;
    }

    internal static string SessionKey(VisualContext context)
    {
      return "applet:" + context.Moniker.MonikerName + ":" + context.InstanceId;
    }
  }

  public abstract class VisualApplet : MethodSet
  {
    public VisualContext VContext => Context;
    public Page Page => Context.Page;
    public string PagePath => Page.Request.ApplicationPath.TrimEnd('/');
    public int ReferenceCount { get; set; }
    public string RedirectUrl { get; set; }

    public User CurrentUser
    {
      get
      {
        string userName = Page.Session[SessionConstants.UserName] as string;
        return userName == null ? null : new User(userName);
      }
    }

    public virtual Result InitView()
    {
      return Result.Success;
    }

    protected Result DefaultLogOffRule()
    {
      Page.Session.Abandon();
      return Result.Success;
    }

    public Result CleanUp()
    {
      Page.Session.Remove(SessionKey(Context));
      return Result.Success;
    }

    public static string GetViewId(Page page)
    {
      string vid = page.Request["vid"];
      return string.IsNullOrEmpty(vid) ? Guid.NewGuid().ToString("N") : vid;
    }

    public static Result CallEventProc(ref string instanceId, string moniker, string method, object sender, object data, Page page, object state, object[] args)
    {
      VisualContext context = new VisualContext(null, page, null, instanceId, moniker, null);
      Result result = CallEventProc(context, method, state, args);
      instanceId = context.InstanceId;
      return result;
    }

    public static Result CallEventProc(string instanceId, string moniker, string method, object sender, object data, Page page, object state, object[] args)
    {
      return CallEventProc(ref instanceId, moniker, method, sender, data, page, state, args);
    }

    /// <summary>Calls the event procedure by name on the context's applet; string arguments are converted to the parameter types.</summary>
    public static Result CallEventProc(VisualContext context, string method, object state = null, params object[] args)
    {
      string reason;
      try
      {
        MethodSet applet;
        Result created = CreateInstance(context, out applet);
        MethodInfo procedure = applet?.GetType().GetMethods().Where(m => m.Name == method).OrderBy(m => Math.Abs(m.GetParameters().Length - args.Length)).FirstOrDefault();
        if (procedure != null)
          return created + (Result)procedure.Invoke(applet, Bind(procedure.GetParameters(), args));
        reason = created.IsSuccess ? "no such event procedure" : created.Message;
      }
      // Server.Transfer ends the request with a ThreadAbortException: it goes on up.
      catch (Exception e) when (!((e.InnerException ?? e) is ThreadAbortException))
      {
        reason = (e.InnerException ?? e).Message;
      }
      return new Result(false, string.Format("{0}.{1}({2}) failed: {3}.", context.Moniker.MonikerName, method, string.Join(", ", args), reason));
    }

    static object[] Bind(ParameterInfo[] parameters, object[] args)
    {
      object[] values = new object[parameters.Length];
      for (int i = 0; i < parameters.Length; i++)
      {
        Type type = parameters[i].ParameterType;
        if (i == parameters.Length - 1 && type.IsArray)
        {
          Array rest = Array.CreateInstance(type.GetElementType(), Math.Max(args.Length - i, 0));
          for (int j = 0; j < rest.Length; j++)
            rest.SetValue(ConvertTo(args[i + j], type.GetElementType()), j);
          values[i] = rest;
        }
        else if (i < args.Length)
          values[i] = ConvertTo(args[i], type);
      }
      return values;
    }

    static object ConvertTo(object value, Type type)
    {
      return value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
  }
}

namespace Welririx.UI.Web.Events
{
  /// <summary>A client command: the script that the page renders.</summary>
  public abstract class Command
  {
    public string Script { get; protected set; }

    protected static string Js(string value)
    {
      return HttpUtility.JavaScriptStringEncode(value, true);
    }
  }

  public class CmdRenderScript : Command
  {
    public CmdRenderScript(string script)
    {
      Script = script;
    }
  }

  public class CmdRenderViewIndependentScript : CmdRenderScript
  {
    public CmdRenderViewIndependentScript(string script) : base(script)
    {
    }
  }

  public class CmdResetView : Command
  {
    public CmdResetView(string url, string moniker, string instanceId)
    {
      Script = "window.location.href = " + Js(url + "?monk=" + HttpUtility.UrlEncode(moniker) + "&apid=" + HttpUtility.UrlEncode(instanceId)) + ";";
    }
  }

  public class CmdSetViewTabTitle : Command
  {
    public CmdSetViewTabTitle(string title, string instanceId)
    {
      Script = "(window.viewTitles = window.viewTitles || {})[" + Js(instanceId) + "] = document.title = " + Js(title) + ";";
    }
  }
}

namespace Welririx.UI.Web.Controls
{
  /// <summary>A menu item's value: ItemValue is the applet moniker that the item opens.</summary>
  [TypeConverter(typeof(MenuValueConverter))]
  public class MenuValue
  {
    public string ItemValue { get; set; }
  }

  public class MenuValueConverter : TypeConverter
  {
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      string itemValue = value as string;
      return itemValue == null ? base.ConvertFrom(context, culture, value) : new MenuValue { ItemValue = itemValue };
    }
  }
}
