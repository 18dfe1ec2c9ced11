using System;
using System.IO;
using Autodesk.Buzzsaw.BzLocation.Component;

namespace Autodesk.Buzzsaw.BzLocation
{
  /// <summary>
  /// A site with the user name and password that sign in to it; one entry of user.dat.
  /// </summary>
  class BzLogin : BzSite, ILogin
  {
    private string _userName;
    private string _password;

    public BzLogin() : this("", "", "", "")
    {
    }

    public BzLogin(string displayUrl, string actualUrl, string userName, string password) : base(displayUrl, actualUrl)
    {
      _userName = userName;
      _password = password;
    }

    #region ILogin Members
    public string UserName
    {
      get
      {
        return _userName;
      }
    }

    public string Password
    {
      get
      {
        return _password;
      }
    }
    #endregion

    #region user.dat entries
    /// <summary>
    /// Reads one entry written by Write, leaving the stream at the next entry.
    /// </summary>
    public void ParseUserDatEntry(Stream s)
    {
      BinaryReader reader = new BinaryReader(s);
      _displayUrl = reader.ReadString();
      _actualUrl = reader.ReadString();
      _userName = reader.ReadString();
      _password = reader.ReadString();
    }

    /// <summary>
    /// Writes this login as one entry, leaving the stream open.
    /// </summary>
    public void Write(Stream s)
    {
      BinaryWriter writer = new BinaryWriter(s);
      writer.Write(DisplayUrl);
      writer.Write(ActualUrl);
      writer.Write(_userName);
      writer.Write(_password);
      writer.Flush();
    }
    #endregion
  }
}
