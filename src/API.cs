using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Resources;
using Autodesk.Buzzsaw.BzLocation;
using Autodesk.Buzzsaw.BzLocation.Component;
using PROJECTPOINTCLIENTLib;
using System.Runtime.InteropServices;

using HostApp = Autodesk.AutoCAD.ApplicationServices.Application;
using HostApplicationServices = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;
using Registry = Autodesk.AutoCAD.Runtime.Registry;
using RegistryKey = Autodesk.AutoCAD.Runtime.RegistryKey;

namespace Autodesk.Buzzsaw.BzLocation
{
  class API
  {
    public static readonly string ROOT_REG_LOCATION = @"Software\Autodesk\ProjectPoint\BzLocation\";
    public static readonly string SHORTCUT_REG_LOCATION = ROOT_REG_LOCATION + @"Shortcuts\";

    public static readonly string ACPROJECT_VALUES_COPIED_KEY = SHORTCUT_REG_LOCATION;
    public static readonly string ACPROJECT_VALUES_COPIED_VALUE = "AcProjectCopied";

    public static readonly string ACPROJECT_USER_SITES_KEY = @"Software\Autodesk\ACPROJECT\UserSites\";
    public static readonly string ACPROJECT_USER_VALUE = "Username";
    public static readonly string ACPROJECT_URL_VALUE = "URL";
    public static readonly string ACPROJECT_PASSWORD_VALUE = "Password";
    public static readonly string ACPROJECT_NAME_VALUE = "Name";
    public static readonly string ACPROJECT_DEFAULT_FOLDER_VALUE = "DefaultFolder";

    /// <summary>
    /// {0} is filled with the version from _LatestProjectPointRegistryVersion.
    /// </summary>
    private static readonly string PP_USERDAT_ROOT_LOCATION_KEY = @"Software\Autodesk\ProjectPoint-{0}\Settings\Initial";
    private static readonly string PP_USERDAT_ROOT_LOCATION_VALUE = "RootLocation";
    private static readonly string NOPP_USERDAT_ROOT_LOCATION_KEY = ROOT_REG_LOCATION;
    private static readonly string NOPP_USERDAT_ROOT_LOCATION_VALUE = "DefaultUserDatLocation";

    private static readonly string PP_MRU_LOCATION_KEY = @"Software\Autodesk\ProjectPoint-{0}\Session";
    private static readonly string NOPP_MRU_LOCATION_KEY = ROOT_REG_LOCATION + "Session";

    /// <summary>
    /// The cap on entries written to user.dat. Entries past it are dropped from the end, where the
    /// oldest are.
    /// </summary>
    private const int MAX_USERDAT_LOGINS = 100;

    /// <summary>
    /// These logins live in memory only and are lost when the process ends. They are ordered newest
    /// first.
    /// </summary>
    private static ArrayList _allLogins = new ArrayList(); // ArrayList<ILogin>
    #region Public API ex, Creating PPSessions and new Locations
    static public IPPSession CreateSession(ISite site, string user, string password, bool bSaveLoginInfo, out ILogin newLogin)
    {
      // An ActualUrl that is not a valid URI keeps the default "https", so the http-only WebDAV
      // attempt below is skipped.
      string scheme = "https";
      try
      {
        System.Uri sessionUrl = new Uri(site.ActualUrl);
        scheme = sessionUrl.Scheme;
      }
      catch (UriFormatException) {}

      IPPSession session = null;
      newLogin = null;

      // An empty user name skips every login attempt and always ends in the LoginError exception.
      if (user.Length > 0)
      {
        try
        {
          //try creating a websdav session first if we have a http url
          if (string.Compare(scheme, "http", true)==0)
          {
            string server = GetServerNameFromUrl(site.ActualUrl);
            string siteName = GetSiteNameFromUrl(site.ActualUrl);
            string webDAVSite = string.Format(@"https://{0}/{1}", server, siteName);

            try
            {
              session = new PPSessionClass();
              session.LogIn(user, password, webDAVSite);
              newLogin = new BzLogin(site.DisplayUrl, webDAVSite, user, password);
            }
            catch (Exception)
            {
              session = null;
            }
          }

          //if the WebDAV login didn't work, try the same thick login as webupload
          if (session == null)
          {
            session = new PPSessionClass();
            session.LogIn(user, password, site.ActualUrl);
            newLogin = new BzLogin(site.DisplayUrl, site.ActualUrl, user, password);
          }
        }
        catch (Exception e)
        {
          session = null;

          // Detect COM exception and map to friendly message instead
          if (e.ToString().IndexOf("COM object") >= 0 &&
              e.ToString().IndexOf("not registered") >= 0)
          {
            throw new BzLocException("COMErrorDuringLoginCaption", "COMErrorDuringLoginText", e);
          }
          if (e.Message.IndexOf("The specified module could not be found") >= 0)
          {
            throw new BzLocException("COMErrorDuringLoginCaption", "COMErrorDuringLoginText", e);
          }
        }

        if (session == null)
        {
          // the login didn't work, but if the user specified a p0, then try mapping it to the WebDAV type
          // and re-trying the login
          string remapUrl = _RemapThickUrlToWebDAV(site.ActualUrl, "https");
          if (remapUrl.Length > 0)
          {
            // Only this remapped path records the site in the MRU list and, when bSaveLoginInfo is
            // set, writes user.dat.
            session = _TryRemappedWebDAVLogin(site, user, password, remapUrl, bSaveLoginInfo, out newLogin);

            // The http remap is tried only when the site's own scheme is not https.
            if (session == null && string.Compare(scheme, "https",true) != 0)
            {
              remapUrl = _RemapThickUrlToWebDAV(site.ActualUrl, "http");
              session = _TryRemappedWebDAVLogin(site, user, password, remapUrl, bSaveLoginInfo, out newLogin);
            }
          }
        }
      }

      if (session == null)
      {
        throw new BzLocException("LoginErrorCaption", "LoginErrorText", null);
      }

      if (newLogin != null)
      {
        // The newest login goes first. The same login is never de-duplicated, so it can appear
        // more than once.
        _allLogins.Insert(0, newLogin);
      }

      return session;
    }

    static public ILogin[] GetAllLoginsFromSession(string url)
    {
      string aSite =url.ToLower();

      ArrayList logins = new ArrayList();

      foreach (ILogin login in _allLogins)
      {
        if (login.ActualUrl.ToLower()==aSite)
        {
          logins.Add(login);
        }
      }
      return (ILogin[])logins.ToArray(typeof(ILogin));
    }

    static public ILogin[] GetAllLoginsFromSession()
    {
      return (ILogin[])_allLogins.ToArray(typeof(ILogin));
    }
    #endregion

    #region Read MRU Registry, Read user.dat, Create shortcuts
    static public ISite[] GetMRUSites()
    {
      return _GetThickClientMRUSites();
    }

    static public LoginList GetSavedLogins()
    {
      return new LoginList(_GetThickClientLogins());
    }

    static public string GetSiteNameFromUrl(string sUrl)
    {
      bool bFoundServer = false;
      string serverName = GetServerNameFromUrl(sUrl);

      string[] parts = sUrl.Split('/');

      // Input without any '/' is returned unchanged.
      if (parts.Length == 1)
      {
        //must be http:
        return parts[0];
      }

      foreach (string part in parts)
      {
        if (part.ToLower() != "client" && part != "/" && part.Length>0 && !part.StartsWith("http"))
        {
          if (bFoundServer)
          {
            return part;
          }

          if (part == serverName)
          {
            bFoundServer = true;
          }
        }
      }

      return "";
    }

    public static string GetServerNameFromUrl(string sUrl)
    {
      try
      {
        System.Uri uri = new Uri(sUrl);

        // use Authority rather than Host as Authority will include 
        // the port number if there is one, whereas Host will not
        return uri.Authority;
      }
      catch (System.UriFormatException)
      {
        // An unparseable URL maps to the default server name instead of failing.
        return "projectpoint.buzzsaw.com";
      }
    }

    // Result enum for CreateBuzzsawShortcut
    public enum CreateShortcutResult
    {
      Ok,
      LocationNotFound,
      ShortcutAlreadyExists,
      GenericError,
      LocationInvalidType,
      NameNotSpecified
    };

    static public CreateShortcutResult CreateBuzzsawShortcut(IPPSession session, string displaySite, 
                                      ILogin login, string location, string shortcutName, 
                                      bool bSaveLogin, ILocationMgr locMgr, bool bOverwrite,
                                      out ILocation newLocation)
    {
        newLocation = null;
        try
        {
          if (shortcutName.Length == 0)
          {
            return CreateShortcutResult.NameNotSpecified;
          }

          // Any failure while looking up the resource, including an empty location, comes back as
          // null and is reported as LocationNotFound.
          IPPResource res = _GetResource(session, location);

          if (res == null)
          {
            return CreateShortcutResult.LocationNotFound;
          }

          string sUserName = login.UserName;
          string sPassword = login.Password;

          ILocation loc = locMgr.CreateLocation(displaySite,
                                              login.ActualUrl, location,
                                              shortcutName, res.Type,
                                              sUserName, sPassword, bSaveLogin);

          if (!bOverwrite)
          {
            // check for existing shortcut
            if (loc.AlreadyExists())
            {
              return CreateShortcutResult.ShortcutAlreadyExists;
            }
          }

          switch (res.Type)
          {
            case PPResourceType.PPResourceTypeFile:
            case PPResourceType.PPResourceTypeFolder:
            case PPResourceType.PPResourceTypeWorkspace:
            // A resource of type None is accepted like a file, folder or workspace.
            case PPResourceType.PPResourceTypeNone:
              // valid
              break;

            default:
              return CreateShortcutResult.LocationInvalidType;
          }

          // newLocation is set only after Save succeeds, so it stays null for every result other
          // than Ok. An exception in any step, Save included, gives GenericError.
          loc.Save();
          newLocation = loc;

        }
        catch (Exception)
        {
          return CreateShortcutResult.GenericError;
        }

        return CreateShortcutResult.Ok;
    }

    #endregion

    #region Dialog Helpers, Registry helpers
    public static void DisplayError(IWin32Window parent, string textResourceName, string captionResourceName)
    {
      string sText = GetResourceString(textResourceName);
      string sCaption = GetResourceString(captionResourceName);
      // hmm, if we don't find the resource, probably best not to show an error dialog
      // or we'll just get into a loop
      if (sText.Length + sCaption.Length > 0)
      {
        MessageBox.Show(parent, sText, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    public static DialogResult DisplayConfirmationDlg(IWin32Window parent, string textResourceName, string captionResourceName)
    {
      string sText = GetResourceString(textResourceName); 
      string sCaption = GetResourceString(captionResourceName);
      
      return MessageBox.Show(parent, sText, sCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    }

    public static string GetResourceString(string key)
    {
      try
      {
        return Strings.GetString(key);
      }
      catch (MissingManifestResourceException)
      {
        // Only a missing resource file becomes "".
        return "";
      }
    }


    /// <summary>
    /// Empty segments from leading, trailing or doubled backslashes are skipped. The returned key
    /// is the deepest one.
    /// </summary>
    public static RegistryKey BuildRegistryTree(RegistryKey root, string path)
    {
      RegistryKey levelKey = root;
      string[] levels = path.Split('\\');
      foreach(string level in levels)
      {
        if (level.Length>0)
        {
          levelKey = levelKey.CreateSubKey(level);
        }
      }

      return levelKey;
    }
    #endregion

    #region Location helpers
    /// <summary>
    /// Counts first, then fills an array of exactly that size. Both loops must use the same test,
    /// or the copy overruns the array or leaves null slots.
    /// </summary>
    static public ILocation[] GetShortcutsForSite(ISite site, ILocationMgr locMgr)
    {
      ILocation[] allLocations = locMgr.GetLocations();
      int iCountForThisSite = 0;
      foreach (ILocation loc in allLocations)
      {
        if (site.Compare(loc.LocationData.Site) == 0)
        {
          iCountForThisSite++;
        }
      }

      ILocation[] siteLocations = new ILocation[iCountForThisSite];

      int iCopyIndex = 0;
      foreach (ILocation loc in allLocations)
      {
        if (site.Compare(loc.LocationData.Site) == 0)
        {
          siteLocations[iCopyIndex] = loc;
          iCopyIndex++;
        }
      }

      return siteLocations;
    }
	
    #endregion

    #region Password Encryption/Decryption helpers
    /// <summary>
    /// Encrypts a string using the .NET default encryption provider
    ///  Uses a pseudo-random sequence in key and vector to encrypt the data.
    ///  This is so encrypted stored locally (eg by the Vault UI) will be decryptable by 
    ///  a later client. The "random" sequence has to be the same for all clients for this to be
    ///  so, and the pseudo-random sequence is a convenient way to achieve this.
    /// </summary>
    /// <param name="data">The string to encrypt</param>
    /// <returns>A byte array containing the encrypted string</returns>
    public static byte[] EncryptString(string data)
    {
      // Key and vector are both BlockSize/8 bytes long. For example, a 128-bit block gives a
      // 16-byte key and a 16-byte vector, and DecryptString must derive them the same way.
      int outputBufferLength = 0;
      byte[] encryptedData = null;

      //setup a memory stream to write the data to
      MemoryStream memOutputData = new MemoryStream();
      //Setup the crypto streams to perform the actual encryption
      SymmetricAlgorithm encType = SymmetricAlgorithm.Create(); //get a symmetric algorithm
      //create a cryptostream
      CryptoStream csOutputStream = new CryptoStream(memOutputData, encType.CreateEncryptor(_GetEncryptionKey(encType.BlockSize / 8), _GetEncryptionVector(encType.BlockSize / 8)),
                                               CryptoStreamMode.Write);

      try
      {
        //convert the clear text to a byte array
        byte[] clearData = System.Text.Encoding.Unicode.GetBytes(data);

        // The text is encoded as UTF-16, two bytes per char, so "abc" becomes 6 bytes.
        // DecryptString decodes with the same encoding.
        csOutputStream.Write(clearData, 0, clearData.Length);
        // FlushFinalBlock writes the padded last block. Without it, 6 bytes of input would produce
        // no output at all, where a 16-byte block gives 16 bytes.
        csOutputStream.FlushFinalBlock();

        //create a byte array and copy the contents of the memory stream
        outputBufferLength = (int)memOutputData.Length;
        encryptedData = new byte[outputBufferLength];
        // GetBuffer returns the whole internal buffer, which can be longer than Length, so only
        // the first Length bytes are copied.
        Array.Copy(memOutputData.GetBuffer(), 0, encryptedData, 0, outputBufferLength);
      }
      catch (Exception e)
      {
        throw e;
      }
      finally
      {
        //close the crypto and memory streams
        csOutputStream.Close();
        memOutputData.Close();
      }
      return encryptedData;
    }

    /// <summary>
    /// Decrypts data produced by EncryptString
    /// </summary>
    /// <param name="data"> The raw encryped data to decrypt</param>
    /// <returns>The decrypted string</returns>
    public static string DecryptString(byte[] data)
    {
      //setup a memory stream to write the decrypted data to
      MemoryStream memInputData = new MemoryStream(data);
      //get a symmetric algorithm
      SymmetricAlgorithm encType = SymmetricAlgorithm.Create();
      //setup a string builder to build up the decrypted string
      StringBuilder sb = new StringBuilder();
      //create a crypto stream
      using (CryptoStream csInputStream = new CryptoStream(memInputData, encType.CreateDecryptor(_GetEncryptionKey(encType.BlockSize / 8), _GetEncryptionVector(encType.BlockSize / 8)),
                                               CryptoStreamMode.Read))
      {
        int readCount;
        byte[] buffer = new byte[256];
        // Read until the crypto stream returns 0
        // which means there's no more data to read.
        while (true)
        {
          // Read returns 0 only after the last block has been decrypted and its padding removed.
          readCount = csInputStream.Read(buffer, 0, buffer.Length);
          if (readCount <= 0)
          {
            break;
          }
          sb.Append(System.Text.Encoding.Unicode.GetString(buffer, 0, readCount));
        }
      }

      return sb.ToString();
    }
    #endregion

    #region Public proxies for private API
    static public IPPResource GetResource(string webDAVSiteUrl, string user, string password, string location)
    {
      try
      {
        // Each call logs in with a new session. Any login or lookup failure yields null.
        PPSessionClass sess = new PPSessionClass();
        sess.LogIn(user, password, webDAVSiteUrl);
        return _GetResource(sess, location);
      }
      catch
      {
      }

      return null;
    }
    #endregion

    #region AutoCAD vs. standalone modes

    public static DialogResult ShowDialog(Form dlg)
    {
      // see if we're running inside the AutoCAD instance
      // if so, then show as modal dialog from the app
      if (HostApplicationServices.Current != null)
      {
        return HostApp.ShowModalDialog(dlg);
      }

      // otherwise, do a normal ShowDialog
      return dlg.ShowDialog();
    }

    public static DialogResult ShowDialog(Control parentWindow, Form dlg)
    {
      // see if we're running inside the AutoCAD instance
      // if so, then show as modal dialog from the app
      if (HostApplicationServices.Current != null)
      {
        return HostApp.ShowModalDialog(parentWindow, dlg);
      }

      // otherwise, do a normal ShowDialog
      return dlg.ShowDialog(parentWindow);
    }

    public static void ShowHelp(string helpTopic)
    {
      // see if we're running inside the AutoCAD instance
      // if so, then invoke help from the app
      if (HostApplicationServices.Current != null)
      {
        HostApp.InvokeHelp(null, helpTopic);
      }
    }

    #endregion

    #region Site helpers
    /// <summary>
    /// Compares two ISite objects for equality.
    /// Returns -1 if s1 is less than s2
    /// 0 if s1 equals s2
    /// 1 if s2 is less than s1
    /// </summary>
    static public int CompareSites(ISite s1, ISite s2)
    {
      // ok, production sites are weird. all production server names
      // are treated as the same server
      int r = _CompareServers(s1, s2);
      if (r != 0)
      {
        return r;
      }

      // Sites on equal servers are ordered by site name, ignoring case.
      r = string.Compare(s1.SiteName, s2.SiteName, true);

      return r;
    }

    /// <summary>
    /// Returns -1 if n1 is less than n2 
    /// 0 if n1 equals n2
    /// 1 if n2 is less than n1
    /// Note, we do some special cases for B2B-prod servers, they are all treated the same
    /// </summary>
    static public int CompareServerNames(string n1, string n2)
    {
      if (_IsProdServerName(n1)) 
      {
        n1 = "webfolders.buzzsaw.com";
      }

      if (_IsProdServerName(n2))
      {
        n2 = "webfolders.buzzsaw.com";
      }

      return string.Compare(n1, n2, true);
    }

    /// <summary>
    /// Simple wrapper to return the port for a given url
    /// Mainly to encapsulate the UriFormatException
    /// Returns 80 by default
    /// </summary>
    static public int GetPort(string url)
    {
      try
      {
        System.Uri uri = new Uri(url);
        return uri.Port;
      }
      catch (System.UriFormatException)
      {
      }

      return 80;
    }
    #endregion

    #region Private Methods
    private static IPPResource _GetResource(IPPSession session, string location)
    {
      try
      {
        // A location without a leading separator gets a backslash, so "Projects/a.dwg" becomes
        // "\Projects/a.dwg". An empty string throws on location[0], and that throw is caught,
        // returning null.
        if ((location[0]!='\\') && (location[0]!='/'))
        {
          location = "\\"+location;
        }

        return session.GetResource(location);
      }
      catch {}

      return null;
    }

    /// <summary>
    /// Maps a thick client URL to a WebDAV URL, scheme being passed in 
    /// </summary>
    private static string _RemapThickUrlToWebDAV(string site, string scheme)
    {
      string server = GetServerNameFromUrl(site).ToLower();
      string siteName = GetSiteNameFromUrl(site);

      if (siteName.Length > 0)
      {
        // if we see projectpoint.buzzsaw.com, try webdav.buzzsaw.com
        if (server == "projectpoint.buzzsaw.com")
        {
          return string.Format(@"{0}://webdav.buzzsaw.com/{1}", scheme, siteName);
        }
        else if (server == "folders.buzzsaw.com")
        {
          return string.Format(@"{0}://webfolders.buzzsaw.com/{1}", scheme, siteName);
        }
      }

      return "";
    }

    /// <summary>
    /// Keeps the first occurrence of each site and preserves order. Empty input gives an empty
    /// array.
    /// </summary>
    private static ISite[] _RemoveDuplicateSites(ISite[] origSites)
    {
      ArrayList newList = new ArrayList(origSites.Length);

      for (int orig = 0; orig < origSites.Length; ++orig)
      {
        bool bFoundDup = false;

        for (int dup = 0; dup < orig; ++dup)
        {
          if (origSites[orig].Compare(origSites[dup])==0)
          {
            bFoundDup = true;
            break;
          }
        }

        if (!bFoundDup)
        {
          newList.Add(origSites[orig]);
        }
      }

      return (ISite[])newList.ToArray(typeof(ISite));
    }

    private static ISite[] _GetThickClientMRUSites()
    {
      return _RemoveDuplicateSites(_GetThickClientMRUUrls());
    }

    private static ISite[] _GetThickClientMRUUrls()
    {
      // get URLS from registry from thick client MRU
      // we need to read more than just the 5 sites though, because we will
      // show only those sites that have valid connections
      SortedList urls = new SortedList(11);

      using (RegistryKey mruKey = _GetMRURegistryKey(false))
      {
        if (mruKey != null)
        {
          string[] valueNames = mruKey.GetValueNames();
          foreach (string valueName in valueNames)
          {
            // Value names are "URL" (index 0) or "URL" followed by a number. The SortedList orders
            // the sites by that number, and values that are not strings are ignored.
            if (valueName.Length >= 3)
            {
              if (valueName.Substring(0, 3) == "URL")
              {
                // worry about the size of the number
                int listIndex = 0;
                if (valueName.Length > 3)
                {
                  listIndex = Int32.Parse(valueName.Substring(3));
                }

                object data = mruKey.GetValue(valueName);
                if (data is string)
                {
                  string sUrl = (string)data;

                  urls.Add(listIndex, new BzSite(sUrl, sUrl));
                }
              }
            }
          }              
        }
      }     

      // convert the sorted list into an array of urls
      ISite[] sUrls = new ISite[urls.Count];
      urls.Values.CopyTo(sUrls, 0);

      return sUrls;
    }

    private static bool _StringExistsInList(SortedList list, string value)
    {
      foreach (object o in list.Values)
      {
        if ((string)o == value)
        {
          return true;
        }
      }

      return false;
    }

    private static void _AddThickClientMRULocation(ISite newUrl)
    {
      ISite[] sites = null;

      // we try to save this URL as this type of type URL (thick vs. webdav)
      // get all URLs for the current type (in the correct order), put this
      // URL at the top, drop any later copy of it, and only allow
      // 10 MRUs

      // get the current list of MRU urls
      sites = _GetThickClientMRUUrls();

      // remove duplicates, shouldn't be a problem, but it is the first time i've
      // seen a user registry with 6 URLs, with two the same.
      sites = _RemoveDuplicateSites(sites);

      ArrayList list = new ArrayList(sites);

      // now insert into first position
      list.Insert(0, newUrl);

      // removing duplicates keeps the first occurrence, so the new URL moves to the top
      sites = (ISite[])list.ToArray(typeof(ISite));
      // The new site was inserted at index 0, so de-duplication keeps it there and drops its older
      // copy further down.
      sites = _RemoveDuplicateSites(sites);

      // want to save up to 10
      int saveCount = sites.Length;
      if (saveCount > 10)
      {
        saveCount = 10;
      }

      using (RegistryKey regKey = _GetMRURegistryKey(true))
      {
        // always write the base url
        string valueName = "URL";
        // The bare "URL" value always gets ActualUrl, while the numbered values "URL1".."URL10"
        // get DisplayUrl. At most 10 numbered values are written.
        regKey.SetValue(valueName, newUrl.ActualUrl);

        for (int i = 0; i < saveCount; i++)
        {
          valueName = "URL" + (i + 1).ToString();
          regKey.SetValue(valueName, sites[i].DisplayUrl);
        }
      }
    }

    /// <summary>
    /// Prefers the session key of the highest ProjectPoint-N version when it exists, then the
    /// module's own key. If neither exists, the key is created, even when only reading. The caller
    /// disposes the returned key.
    /// </summary>
    private static RegistryKey _GetMRURegistryKey(bool bWritable)
    {
      int ppVersion = _LatestProjectPointRegistryVersion;			
      if (ppVersion > 0)
      {
        string location = string.Format(PP_MRU_LOCATION_KEY, ppVersion);
        RegistryKey key = Registry.CurrentUser.OpenSubKey(location, bWritable);
        if (key != null)
        {
          return key;
        }
      }

      // otherwise, no PP => use our own session area
      RegistryKey regKey = Registry.CurrentUser.OpenSubKey(NOPP_MRU_LOCATION_KEY, bWritable);
      if (regKey != null)
      {
        return regKey;
      }

      // if we ever have the situation where we try
      // writing from a non-PP client first, write to
      // the new area
      return Registry.CurrentUser.CreateSubKey(NOPP_MRU_LOCATION_KEY);
    }

    private static void _SaveLoginInfo(string displaySiteUrl, string actualSiteUrl, string userName, string password)
    {
      ILogin[] logins = _GetThickClientLogins();
      int iSavedLoginIndex = -1;

      string serverName = GetServerNameFromUrl(displaySiteUrl);
      string siteName = GetSiteNameFromUrl(displaySiteUrl);

      for (int iLogin = 0; iLogin < logins.Length; ++iLogin)
      {
        // A saved entry matches on equivalent server, exact site name and exact user name, all
        // case-sensitive except the server.
        if (CompareServerNames(logins[iLogin].ActualServerName, serverName) == 0 &&
            logins[iLogin].SiteName == siteName &&
            logins[iLogin].UserName == userName)
        {
          iSavedLoginIndex = iLogin;
          break;
        }
      }

      ArrayList newList = new ArrayList(logins);

      ILogin newLogin = new BzLogin(displaySiteUrl, actualSiteUrl, userName, password);

      if (iSavedLoginIndex >= 0)
      {
        // for AEC-B2B, we have password disabled, so we don't want to overwrite
        // existing stored passwords with new blank ones
        if (password.Length == 0 || String.Compare(logins[iSavedLoginIndex].Password, password) == 0)
        {
          newLogin = logins[iSavedLoginIndex];
        }

        newList.RemoveAt(iSavedLoginIndex);
      }

      // The matched entry is removed and the new one goes first. Writing then keeps only the first
      // 100 entries, so the oldest fall off.
      newList.Insert(0, newLogin);

      logins = (ILogin[])newList.ToArray(typeof(ILogin));

      string userDatLocation = _UserDatLocation;
      // File.Create fails when the directory is missing, so the tree is built first. File.Create
      // also truncates, and the whole list is rewritten.
      _BuildFileTree(userDatLocation);

      using (Stream s = File.Create(userDatLocation))
      {
        _WriteUserDatFile(s, logins);
      }
    }

    private static void _WriteUserDatFile(Stream outputStream, ILogin[] logins)
    {
      using (MemoryStream m = new MemoryStream())
      {
        // Every element must be a BzLogin, since each one is cast before it is written.
        int maxLogins = logins.Length;
        if (maxLogins > MAX_USERDAT_LOGINS)
        {
          maxLogins = MAX_USERDAT_LOGINS;
        }

        for (int i = 0; i < maxLogins; i++)
        {
          ((BzLogin)logins[i]).Write(m);
        }

        // Writing leaves the position at the end, so it is rewound before compressing.
        m.Position = 0;
        _CompressFile(m, outputStream);
      }
    }

    private static ILogin[] _GetThickClientLogins()
    {
      ArrayList logins = new ArrayList();

      string sUserDatLocation = _UserDatLocation;

      using (MemoryStream m = new MemoryStream())
      {
        bool bDecompress = true;

        try
        {
          // A missing or unreadable file gives an empty login list. Errors during parsing are not
          // caught here.
          _DecompressFile(sUserDatLocation, m);
        }
        catch
        {
          bDecompress = false;
        }

        if (bDecompress)
        {
          m.Position = 0;
          logins = _ParseUserDatFile(m);
        }
      }

      return (ILogin[])logins.ToArray(typeof(ILogin));
    }

    private static ArrayList _ParseUserDatFile(Stream inputStream)
    {
      ArrayList logins = new ArrayList();

      // Relies on each ParseUserDatEntry call advancing the position. An entry that consumed
      // nothing would loop forever.
      while (inputStream.Position < inputStream.Length)
      {
        BzLogin login = new BzLogin();
        login.ParseUserDatEntry(inputStream);
        logins.Add(login);
      }

      return logins;
    }

    private static void _CompressFile(Stream sourceStream, Stream outputStream)
    {
      Zip.Compress(sourceStream, outputStream);
    }

    private static void _DecompressFile(string fileName, Stream outputStream)
    {
      using (Stream streamToDecompress = File.OpenRead(fileName))
      {
        Zip.Decompress(streamToDecompress, outputStream);
      }
    }

    /// <summary>
    /// Scans subkeys named "ProjectPoint-N" and returns the largest N; for example, -3 and -5 give
    /// 5. Returns -1 when there are none. Callers require a value above 0.
    /// </summary>
    private static int _LatestProjectPointRegistryVersion
    {
      get
      {
        using (RegistryKey regAutodesk = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk"))
        {
          if (regAutodesk != null)
          {
            string[] keys = regAutodesk.GetSubKeyNames();
            int iLatestVersion = -1;

            foreach (string key in keys)
            {
              string[] keyComponents = key.Split('-');
              if ((keyComponents.Length == 2) && (keyComponents[0] == "ProjectPoint"))
              {
                int iVersion = Int32.Parse(keyComponents[1]);
                if (iVersion > iLatestVersion)
                {
                  iLatestVersion = iVersion;
                }
              }
            }

            return iLatestVersion;
          }
        }

        return -1;
      }
    }

    /// <summary>
    /// Returns the location of the user.dat file,
    /// which is what we we'll be om-nom-om-nom-om-nom-ing
    /// </summary>
    private static string _UserDatLocation
    {
      // Lookup order is the versioned RootLocation, then the module's own value, then a new
      // default. The last step writes the default to the registry, so later calls stop at step
      // two.
      get
      {
        int ppVersion = _LatestProjectPointRegistryVersion;
        if (ppVersion>0)
        {
          string ppLocation = string.Format(PP_USERDAT_ROOT_LOCATION_KEY, ppVersion);
          using (RegistryKey regPPRootLocation = Registry.CurrentUser.OpenSubKey(ppLocation))
          {
            if (regPPRootLocation != null)
            {
              object uncoercedValue = regPPRootLocation.GetValue(PP_USERDAT_ROOT_LOCATION_VALUE);
              if (uncoercedValue is string)
              {
                return (string)uncoercedValue + "user.dat";
              }
            }

          }
        }
        
        // otherwise, no PP => no user.dat
        using (RegistryKey regNOPPRootLocation = Registry.CurrentUser.OpenSubKey(NOPP_USERDAT_ROOT_LOCATION_KEY))
        {
          if (regNOPPRootLocation != null)
          {
            string rootLocation = regNOPPRootLocation.GetValue(NOPP_USERDAT_ROOT_LOCATION_VALUE) as string;
            if (rootLocation != null)
            {
              return rootLocation + "user.dat";
            }
          }
        }

        // if we didn't find it, then we need to create it
        using (RegistryKey regNOPPRootLocation = BuildRegistryTree(Registry.CurrentUser, NOPP_USERDAT_ROOT_LOCATION_KEY))
        {
          // SHGetFolderPath returns the folder without a trailing backslash, hence the leading
          // "\".
          string rootLocation = _GetAppDataDirectory() + @"\ProjectPoint\";
          regNOPPRootLocation.SetValue(NOPP_USERDAT_ROOT_LOCATION_VALUE, rootLocation);
          return rootLocation + "user.dat";
        }
      }
    }

    #region AppData for .NET 1.1
    // Retrieves the current user's application data path (also known as the roaming path), 
    //  and provides a fallback location for .NET 1.1
    //.NET 2.0, the standard System::Environment class is preferable.
    private static string _GetAppDataDirectory()
    {
      // returns C:\Documents and Settings\<user>\Application Data
      System.Text.StringBuilder currentAppData = new System.Text.StringBuilder(256);
      Win32.SHGetFolderPath(IntPtr.Zero, Win32.CSIDL_APPDATA, IntPtr.Zero, Win32.SHGFP_TYPE_CURRENT, currentAppData);
      return currentAppData.ToString();
    }
    #endregion

    #region Encryption/Decryption helpers
    /// <summary>
    /// Seeding Random with a constant makes NextBytes give the same bytes for a given length in
    /// every process on the same runtime. This lets data encrypted by one client be decrypted by
    /// another. Changing the seed or the length makes existing stored data unreadable.
    /// </summary>
    private static byte[] _GetEncryptionKey(int length)
    {
      // use a fixed number so we can read anywhere
      Random rand = new Random(82993);
      byte[] bytes = new byte[length];
      rand.NextBytes(bytes);

      return bytes;
    }

    /// <summary>
    /// The vector uses its own constant seed for the same reason. It must stay paired with the key
    /// seed that was used when the data was written.
    /// </summary>
    private static byte[] _GetEncryptionVector(int length)
    {
      // use a fixed number so we can read anywhere
      Random rand = new Random(249861);
      byte[] bytes = new byte[length];
      rand.NextBytes(bytes);
      return bytes;
    }
    #endregion

    /// <summary>
    /// Build the directory tree but don't write anything
    /// Can be useful for dynamic plugins / applications
    /// </summary>
    private static void _BuildFileTree(string path)
    {
      string[] levels = path.Split('\\');
      if (levels.Length > 1) // to create <filename> from <root>/<filename>
      {
        string thisPath = levels[0];
        for (int level = 1; level < levels.Length - 1; level++)
        {
          thisPath += @"\" + levels[level];
          System.IO.Directory.CreateDirectory(thisPath);
        }
      }
    }

    private static int _CompareServers(ISite s1, ISite s2)
    {
      return CompareServerNames(s1.ActualServerName, s2.ActualServerName);
    }

    private static bool _IsProdServerName(string serverName)
    {
      return (string.Compare(serverName, "projectpoint.buzzsaw.com", true) == 0 ||
        string.Compare(serverName, "folders.buzzsaw.com", true) == 0 ||
        string.Compare(serverName, "webfolders.buzzsaw.com", true) == 0 ||
        string.Compare(serverName, "webdav.buzzsaw.com", true) == 0);
    }

    private static IPPSession _TryRemappedWebDAVLogin(ISite site, string user, string password, 
      string webDAVSite, bool bSaveLoginInfo, out ILogin newLogin)
    {
      IPPSession session = null;
      newLogin = null;

      try
      {
        session = new PPSessionClass();
        session.LogIn(user, password, webDAVSite);
        newLogin = new BzLogin(site.ActualUrl, webDAVSite, user, password);
      }
      catch (Exception)
      {
        return null;
      }

      try
      {
        // need to add this too
        _AddThickClientMRULocation(site);

        if (bSaveLoginInfo)
        {
          _SaveLoginInfo(site.ActualUrl, newLogin.ActualUrl, user, password);
        }
      }
      catch {}

      return session; 
    }
    #endregion

    #region private classes
    class Strings
    {
      private static ResourceManager _rm;

      public static string GetString(string name)
      {
        if (_rm == null)
        {
          // Resources are looked up under the full name of the Strings type. The manager is
          // created on first use.
          _rm = new ResourceManager(typeof(API.Strings));
        }

        return _rm.GetString(name);
      }
    }

    class Win32
    {
      // See http://msdn.microsoft.com/library/en-us/shellcc/platform/shell/reference/shellfunctions/shgetfolderpath.asp
      [DllImport("shell32.Dll", EntryPoint="SHGetFolderPath")]
      public static extern IntPtr SHGetFolderPath(
        IntPtr hwndOwner,
        int nFolder,
        IntPtr hToken,
        uint dwFlags,
        System.Text.StringBuilder pszPath);

      // Flags for dwFlags above
      public const uint SHGFP_TYPE_CURRENT = 0; 
      public const uint SHGFP_TYPE_DEFAULT = 1; 

      /// <summary>
      /// CSIDL_APPDATA is the roaming application data folder. SHGFP_TYPE_CURRENT asks for its
      /// current path rather than its default.
      /// </summary>
      public const int CSIDL_APPDATA = 26;    // AppData (for Roaming)
    }
    #endregion
  }
}
