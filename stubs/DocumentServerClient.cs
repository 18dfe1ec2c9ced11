// Stand-in for the document server's COM client library: a small working replacement of the
// server, backed by folders. A site URL scheme://authority/site/... is the folder
// SITES_ROOT/authority/site/..., and its accounts are the lines "name password" of
// SITES_ROOT/authority/site.users. SITES_ROOT defaults to the demo site shipped beside this assembly.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace PROJECTPOINTCLIENTLib
{
  public enum PPResourceType
  {
    PPResourceTypeNone = 0,
    PPRESOURCE_FILE = 1,
    PPResourceTypeFile = PPRESOURCE_FILE,
    PPRESOURCE_FOLDER = 2,
    PPResourceTypeFolder = PPRESOURCE_FOLDER,
    PPRESOURCE_SITE = 3,
    PPResourceType_SITE = PPRESOURCE_SITE,
    PPResourceTypeWorkspace = 4,
    PPRESOURCE_SERVER = 5,
    PPRESOURCE_PROJECT = 6,
    PPRESOURCE_DOCUMENTSET = 7,
    PPRESOURCE_RECORDSET = 8,
    PPRESOURCE_WORKINGSET = 9
  }

  public interface IPPResource
  {
    PPResourceType Type { get; }
  }

  public interface IPPSession
  {
    void LogIn(string user, string password, string url);

    IPPResource GetResource(string path);
  }

  public interface IPPScripting2
  {
    string GetFolderContentsList(string url, string user, string password);
  }

  public class PPSessionClass : IPPSession
  {
    private string _siteFolder;

    public void LogIn(string user, string password, string url)
    {
      _siteFolder = null;
      string siteFolder;
      _Sites.Open(url, user, password, out siteFolder);
      _siteFolder = siteFolder;
    }

    public IPPResource GetResource(string path)
    {
      if (_siteFolder == null)
      {
        throw new COMException("Not logged in");
      }

      string relativePath = path.Replace('\\', '/').Trim('/');
      string fullPath = Path.Combine(_siteFolder, relativePath);
      if (relativePath.Length == 0)
      {
        return new _Resource(PPResourceType.PPRESOURCE_SITE);
      }
      if (Directory.Exists(fullPath))
      {
        return new _Resource(PPResourceType.PPRESOURCE_FOLDER);
      }
      if (File.Exists(fullPath))
      {
        return new _Resource(PPResourceType.PPRESOURCE_FILE);
      }
      throw new COMException("Resource not found: " + path);
    }

    private class _Resource : IPPResource
    {
      private PPResourceType _type;

      public _Resource(PPResourceType type)
      {
        _type = type;
      }

      public PPResourceType Type
      {
        get
        {
          return _type;
        }
      }
    }
  }

  public class PPScripting2Class : IPPScripting2
  {
    public string GetFolderContentsList(string url, string user, string password)
    {
      string siteFolder;
      string folder = _Sites.Open(url, user, password, out siteFolder);
      if (!Directory.Exists(folder))
      {
        throw new COMException("Folder not found: " + url);
      }

      StringBuilder xml = new StringBuilder("<resources>");
      foreach (string path in Directory.GetDirectories(folder))
      {
        _AppendResource(xml, path, "Buzzsaw.Objects.Folder");
      }
      foreach (string path in Directory.GetFiles(folder))
      {
        _AppendResource(xml, path, "Buzzsaw.Objects.File");
      }
      return xml.Append("</resources>").ToString();
    }

    private static void _AppendResource(StringBuilder xml, string path, string type)
    {
      xml.AppendFormat("<resource name=\"{0}\" type=\"{1}\"/>", SecurityElement.Escape(Path.GetFileName(path)), type);
    }
  }

  internal static class _Sites
  {
    /// <summary>
    /// Checks the account against the site that the URL names; returns the folder that the URL
    /// names and gives the site's own folder.
    /// </summary>
    public static string Open(string url, string user, string password, out string siteFolder)
    {
      string root = Environment.GetEnvironmentVariable("SITES_ROOT");
      if (string.IsNullOrEmpty(root))
      {
        root = Path.Combine(Path.GetDirectoryName(typeof(_Sites).Assembly.Location), "sites");
      }

      Uri uri = new Uri(url);
      string[] segments = uri.AbsolutePath.Trim('/').Split('/');
      siteFolder = Path.Combine(root, uri.Authority, Uri.UnescapeDataString(segments[0]));
      string usersFile = siteFolder + ".users";
      if (segments[0].Length == 0 || !Directory.Exists(siteFolder) || !File.Exists(usersFile))
      {
        throw new COMException("Unknown site: " + url);
      }
      if (string.IsNullOrEmpty(user) || Array.IndexOf(File.ReadAllLines(usersFile), user + " " + password) < 0)
      {
        throw new COMException("Login refused for " + user + " at " + url);
      }

      string folder = siteFolder;
      for (int i = 1; i < segments.Length; i++)
      {
        folder = Path.Combine(folder, Uri.UnescapeDataString(segments[i]));
      }
      return folder;
    }
  }
}
