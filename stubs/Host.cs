// Stand-in for the CAD host that loads this component: only the names that src/ calls.
// The component runs outside the host, so HostApplicationServices.Current is null, and the
// registry wrapper hands each call on to Microsoft.Win32's registry.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices
{
  public sealed class Application
  {
    public static DialogResult ShowModalDialog(Form formToShow)
    {
      return formToShow.ShowDialog();
    }

    public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow)
    {
      return formToShow.ShowDialog(owner);
    }

    public static void InvokeHelp(string helpFile, string helpTopic)
    {
      // the host's help viewer is not part of the stand-in
    }
  }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
  public abstract class HostApplicationServices
  {
    // no host is running
    public static HostApplicationServices Current
    {
      get
      {
        return null;
      }
    }
  }
}

namespace Autodesk.AutoCAD.Runtime
{
  public sealed class Registry
  {
    public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
  }

  /// <summary>
  /// Mono's registry lowercases key names, so each key keeps the name its caller gave in its
  /// default value, and GetSubKeyNames lists that name. Mono also keeps one copy of a key's values
  /// for each spelling of its path, so paths are handed on without a trailing backslash.
  /// </summary>
  public sealed class RegistryKey : IDisposable
  {
    private const string KEY_NAME_VALUE = "";

    private Microsoft.Win32.RegistryKey _key;

    internal RegistryKey(Microsoft.Win32.RegistryKey key)
    {
      _key = key;
    }

    private static RegistryKey _Wrap(Microsoft.Win32.RegistryKey key)
    {
      return key == null ? null : new RegistryKey(key);
    }

    public RegistryKey OpenSubKey(string name)
    {
      return _Wrap(_key.OpenSubKey(name.TrimEnd('\\')));
    }

    public RegistryKey OpenSubKey(string name, bool writable)
    {
      return _Wrap(_key.OpenSubKey(name.TrimEnd('\\'), writable));
    }

    public RegistryKey CreateSubKey(string subkey)
    {
      Microsoft.Win32.RegistryKey key = _key;
      foreach (string level in subkey.Split('\\'))
      {
        if (level.Length > 0)
        {
          key = key.CreateSubKey(level);
          if (key.GetValue(KEY_NAME_VALUE) == null)
          {
            key.SetValue(KEY_NAME_VALUE, level);
          }
        }
      }
      return new RegistryKey(key);
    }

    public object GetValue(string name)
    {
      return _key.GetValue(name);
    }

    public void SetValue(string name, object value)
    {
      _key.SetValue(name, value);
    }

    public void DeleteValue(string name)
    {
      _key.DeleteValue(name);
    }

    public string[] GetValueNames()
    {
      return Array.FindAll(_key.GetValueNames(), name => name != KEY_NAME_VALUE);
    }

    public string[] GetSubKeyNames()
    {
      string[] names = _key.GetSubKeyNames();
      for (int i = 0; i < names.Length; i++)
      {
        using (Microsoft.Win32.RegistryKey subKey = _key.OpenSubKey(names[i]))
        {
          names[i] = subKey.GetValue(KEY_NAME_VALUE) as string ?? names[i];
        }
      }
      return names;
    }

    public void DeleteSubKeyTree(string subkey)
    {
      _key.DeleteSubKeyTree(subkey.TrimEnd('\\'));
    }

    public void Dispose()
    {
      _key.Dispose();
    }
  }
}
