// Stand-in for the Java.* bindings of Mono.Android: Java.Lang.Object as the base of the
// stand-in types, a string CharSequence, Java reflection over the stand-ins' own members, and File.
using System;
using System.Linq;
using System.Reflection;
using Android.Runtime;

namespace Java.Lang
{
  public interface ICharSequence : IJavaObject
  {
    int Length();
  }

  public class Object : IJavaObject, IDisposable
  {
    public Object()
    {
    }

    public Object(IntPtr handle, JniHandleOwnership transfer)
    {
    }

    /// <summary>
    /// Always zero here; the real binding returns the Java peer's JNI handle.
    /// </summary>
    public IntPtr Handle => IntPtr.Zero;

    public Class Class => new Class(GetType());

    public void Dispose()
    {
    }

    public static implicit operator Object(string value) => value == null ? null : new String(value);

    public static implicit operator Object(bool value) => new Boxed(value);

    public static implicit operator Object(int value) => new Boxed(value);

    public static implicit operator Object(long value) => new Boxed(value);

    public static implicit operator Object(double value) => new Boxed(value);

    public static implicit operator Object(float value) => new Boxed(value);

    public static explicit operator string(Object value) => value?.ToString();

    public static explicit operator int(Object value) => Convert.ToInt32(((Boxed)value).Value);

    public static explicit operator bool(Object value) => (bool)((Boxed)value).Value;
  }

  // A .NET value carried where Java expects an object.
  public sealed class Boxed : Object
  {
    public Boxed(object value) => Value = value;

    public object Value { get; }

    public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);

    public override bool Equals(object obj) => obj is Boxed b && Equals(b.Value, Value);

    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
  }

  public sealed class String : Object, ICharSequence
  {
    readonly string _value;

    public String(string value) => _value = value ?? "";

    public int Length() => _value.Length;

    public override string ToString() => _value;

    public override bool Equals(object obj) => obj is String s && s._value == _value;

    public override int GetHashCode() => _value.GetHashCode();
  }

  public static class Boolean
  {
    public static Class Type => new Class(typeof(bool));
  }

  public class Runnable : Object
  {
    readonly Action _action;

    public Runnable(Action action) => _action = action;

    public void Run() => _action();
  }

  // Java reflection over the stand-in types: Java names are the .NET names, compared ignoring case.
  public sealed class Class : Object
  {
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    internal Class(System.Type type) => Type = type;

    internal System.Type Type { get; }

    public static Class ForName(string className)
    {
      // The "com." prefix is dropped before the lookup; Java's Class.forName needs the full name.
      var type = Android.StandIn.Phone.FindType(className.StartsWith("com.") ? className.Substring(4) : className);
      return type != null ? new Class(type) : throw new ClassNotFoundException(className);
    }

    /// <summary>
    /// Matches ignoring case and throws InvalidOperationException when no field matches; Java
    /// matches exactly and throws NoSuchFieldException.
    /// </summary>
    public Reflect.Field GetDeclaredField(string name) =>
      new Reflect.Field(Type.GetFields(All).First(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)));

    public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes) =>
      new Reflect.Method(Type.GetMethods(All).First(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
        && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes.Select(c => c.Type))));

    public Reflect.Method[] GetDeclaredMethods() => Type.GetMethods(All).Select(m => new Reflect.Method(m)).ToArray();
  }

  public class ClassNotFoundException : System.Exception
  {
    public ClassNotFoundException(string message) : base(message)
    {
    }
  }
}

namespace Java.Lang.Reflect
{
  public sealed class Field : Java.Lang.Object
  {
    readonly FieldInfo _field;

    internal Field(FieldInfo field) => _field = field;

    /// <summary>
    /// Ignored: Get reads private fields regardless, while Java throws IllegalAccessException until
    /// it is set true.
    /// </summary>
    public bool Accessible { get; set; }

    public Java.Lang.Object Get(Java.Lang.Object obj) => (Java.Lang.Object)_field.GetValue(obj);
  }

  public sealed class Method : Java.Lang.Object
  {
    readonly MethodInfo _method;

    internal Method(MethodInfo method) => _method = method;

    // Java spells its method names in lower camel case.
    public string Name => char.ToLowerInvariant(_method.Name[0]) + _method.Name.Substring(1);

    public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args) =>
      _method.Invoke(obj, args.Select((a, i) => a is Boxed b ? b.Value : a).Cast<object>().ToArray()) as Java.Lang.Object;
  }
}

namespace Java.IO
{
  public class File : Java.Lang.Object
  {
    public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);

    public string AbsolutePath { get; }

    /// <summary>
    /// Absolute here; Java's getPath keeps the path as it was given.
    /// </summary>
    public string Path => AbsolutePath;

    public bool Exists() => System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);

    public bool Mkdir()
    {
      if (Exists())
        return false;
      // Also creates missing parent directories, whereas Java's mkdir returns false when the
      // parent is absent.
      System.IO.Directory.CreateDirectory(AbsolutePath);
      return true;
    }

    // A new empty file with a unique name in the directory.
    public static File CreateTempFile(string prefix, string suffix, File directory)
    {
      var path = System.IO.Path.Combine(directory.AbsolutePath, prefix + System.IO.Path.GetRandomFileName().Replace(".", "") + suffix);
      System.IO.File.WriteAllBytes(path, System.Array.Empty<byte>());
      return new File(path);
    }
  }
}
