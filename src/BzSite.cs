using System;
using Autodesk.Buzzsaw.BzLocation.Component;

namespace Autodesk.Buzzsaw.BzLocation
{
  /// <summary>
  /// A site named by the URL shown to the user and the URL that is connected to.
  /// </summary>
  class BzSite : ISite
  {
    protected string _displayUrl;
    protected string _actualUrl;

    public BzSite(string displayUrl, string actualUrl)
    {
      _displayUrl = displayUrl;
      _actualUrl = actualUrl;
    }

    #region ISite Members
    public string SiteName
    {
      get
      {
        return API.GetSiteNameFromUrl(_actualUrl);
      }
    }

    public string ActualServerName
    {
      get
      {
        return API.GetServerNameFromUrl(_actualUrl);
      }
    }

    public string ActualUrl
    {
      get
      {
        return _actualUrl;
      }
    }

    public string DisplayServerName
    {
      get
      {
        return API.GetServerNameFromUrl(_displayUrl);
      }
    }

    public string DisplayUrl
    {
      get
      {
        return _displayUrl;
      }
    }

    public int Compare(ISite s2)
    {
      return API.CompareSites(this, s2);
    }

    public int Port
    {
      get
      {
        return API.GetPort(_actualUrl);
      }
    }
    #endregion
  }
}
