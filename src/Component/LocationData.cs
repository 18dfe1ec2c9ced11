/*
 * Holds the in-memory fields of one location: a site object built from the display and actual
 * URLs, a folder path, a name, a resource type, the save-login flag and an optional login. Every
 * member implements ILocationData explicitly, so callers reach them only through that interface.
 * Init fills them; until it runs, the site has empty URLs and the name and folder are null.
 */
using System;
using System.Runtime.InteropServices;


namespace Autodesk.Buzzsaw.BzLocation.Component
{
    [Guid("420A77BB-5D57-4497-9098-DB5FCD81D264")]
    public class LocationData : ILocationData
    {
        public LocationData()
        {
            _site = new BzSite("", "");
        }

        #region ILocationData Members
        /// <summary>
        /// A login object is made only when userName is non-empty, so a password passed with an
        /// empty user name is dropped and Username and Password later return empty strings. A null
        /// userName throws on the Length check.
        /// </summary>
        void ILocationData.Init( string displayUrl, string actualUrl, string location, string name,PROJECTPOINTCLIENTLib.PPResourceType ppObjectType, string userName, string password, bool bSaveLogin )
        {

            _site = new BzSite(displayUrl, actualUrl);
            _folder = location;
            _name = name;
            _ppObjectType = ppObjectType;
            _bSaveLogin = bSaveLogin;
            if (userName.Length > 0)
            {
                _login = new BzLogin(displayUrl, actualUrl, userName, password);
            }
        }

        string ILocationData.Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Name is the only writable member; BzLocationReg.Rename sets it before rewriting
                // the registry key under the new name.
                _name = value;
            }
        }

        string ILocationData.SiteName
        {
            get
            {
                return _site.SiteName;
            }
        }

        string ILocationData.ActualServerName
        {
            get
            {
                return _site.ActualServerName;
            }
        }

        string ILocationData.DisplayServerName
        {
            get
            {
                return _site.DisplayServerName;
            }
        }

        string ILocationData.DisplayUrl
        {
            get
            {
                return _site.DisplayUrl;
            }
        }

        string ILocationData.ActualUrl
        {
            get
            {
                return _site.ActualUrl;
            }
        }

        string ILocationData.Folder
        {
            get
            {
                return _folder;
            }
        }

        string ILocationData.Username
        {
            get
            {
                // Without a login, both Username and Password report an empty string rather than
                // null.
                if (_login != null)
                {
                    return _login.UserName;
                }

                return "";
            }
        }

        string ILocationData.Password
        {
            get
            {
                if (_login != null)
                {
                    return _login.Password;
                }

                return "";
            }
        }

        PROJECTPOINTCLIENTLib.PPResourceType ILocationData.PPObjectType
        {
            get
            {
                return _ppObjectType;
            }
        }

        bool ILocationData.SaveLoginInfo
        {
            get
            {
                return _bSaveLogin;
            }
        }

        ISite ILocationData.Site
        {
            get
            {
                return _site;
            }
        }
        #endregion

        private ISite _site;
        private string _folder;
        private string _name;
        private bool _bSaveLogin;
        private PROJECTPOINTCLIENTLib.PPResourceType _ppObjectType;
        private ILogin _login;
    }
}
