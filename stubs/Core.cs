// Stand-in for the suite's core framework (Welririx.Core): results, the components that read rows
// from the data file (the stand-in for the suite's database), reflection and conversion helpers, the signed-in user.
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;

namespace Welririx.Core
{
  public class Result
  {
    public static readonly Result Success = new Result(true, "");

    public Result(bool isSuccess, string message, bool isNoDataFound = false)
    {
      IsSuccess = isSuccess;
      Message = message;
      IsNoDataFound = isNoDataFound;
    }

    public bool IsSuccess { get; }
    public bool IsNoDataFound { get; }
    public string Message { get; }

    public static Result operator +(Result a, Result b)
    {
      string message = string.Join(" ", new[] { a.Message, b.Message }.Where(m => m != ""));
      return new Result(a.IsSuccess && b.IsSuccess, message, a.IsNoDataFound || b.IsNoDataFound);
    }
  }

  public static class ServerApplication
  {
    public static T NewComponent<T>()
    {
      return (T)Activator.CreateInstance(typeof(T).Assembly.GetTypes().First(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t)));
    }
  }

  /// <summary>The attributes of the assembly that asks for its reflector.</summary>
  public class AssemblyReflector
  {
    Assembly assembly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AssemblyReflector GetExecutingAssemblyReflector()
    {
      return new AssemblyReflector { assembly = Assembly.GetCallingAssembly() };
    }

    public Version AssemblyVersion => assembly.GetName().Version;
    public string Product => assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
    public string InformationalVersion => assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    public string Copyright => assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
    public string Description => assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
  }

  public static class Converter
  {
    public static int CastToInt(string value)
    {
      int number;
      return int.TryParse(value, out number) ? number : 0;
    }
  }

  public static class StringExtensions
  {
    public static bool IsNullOrWhitespace(this string value)
    {
      return string.IsNullOrWhiteSpace(value);
    }
  }

  public interface IComponent
  {
    Result Load<T>(Func<T, bool> predicate);
    Result LoadByKey();
  }

  public interface ISystemInformation : IComponent
  {
    string Key { get; }
    DateTime AddedDateTime { get; }
  }

  public class SystemInformation : Component, ISystemInformation
  {
    public string Key { get; set; }
    public DateTime AddedDateTime { get; set; }
  }

  /// <summary>
  /// A component reads its rows from the data file: one element a row, named after the component class;
  /// attributes fill properties (enums by name), child elements nested objects. The [Key] property is the key.
  /// </summary>
  public abstract class Component : IComponent
  {
    internal static string DataFile => Path.Combine(HttpRuntime.AppDomainAppPath, WebConfigurationManager.AppSettings["DataFile"]);

    public Result Load<T>(Func<T, bool> predicate)
    {
      foreach (XElement row in XDocument.Load(DataFile).Root.Elements(GetType().Name))
      {
        object candidate = Activator.CreateInstance(GetType());
        Fill(candidate, row);
        if (predicate((T)candidate))
        {
          Fill(this, row);
          return Result.Success;
        }
      }
      return new Result(true, "No " + GetType().Name + " found.", true);
    }

    public Result LoadByKey()
    {
      PropertyInfo key = GetType().GetProperties().Single(p => p.IsDefined(typeof(KeyAttribute)));
      return Load<object>(row => Equals(key.GetValue(row), key.GetValue(this)));
    }

    static void Fill(object target, XElement element)
    {
      foreach (XAttribute attribute in element.Attributes())
      {
        PropertyInfo property = target.GetType().GetProperty(attribute.Name.LocalName);
        Type type = property.PropertyType;
        property.SetValue(target, type.IsEnum ? Enum.Parse(type, attribute.Value) : Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture));
      }
      foreach (XElement child in element.Elements())
      {
        PropertyInfo property = target.GetType().GetProperty(child.Name.LocalName);
        object nested = Activator.CreateInstance(property.PropertyType);
        Fill(nested, child);
        property.SetValue(target, nested);
      }
    }
  }
}

namespace Welririx.Core.AccessControl
{
  public class DataProvider
  {
    public string Name { get; set; }
  }

  public class User
  {
    public User(string userName)
    {
      UserName = userName;
      UsersDefaultProvider = new DataProvider { Name = Path.GetFileName(Component.DataFile) };
    }

    public string UserName { get; }
    public DataProvider UsersDefaultProvider { get; }
  }
}
