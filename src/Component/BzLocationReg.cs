/*
 * Represents one location shortcut kept as a registry key under HKEY_CURRENT_USER, at
 * API.SHORTCUT_REG_LOCATION plus the shortcut's name. The key's values hold the URLs, folder,
 * resource type and, optionally, the login. One constructor builds a shortcut in memory from
 * explicit values; the other loads one from an existing key. Save, Rename and ForceSave all write
 * through _Save, which derives the key from the current Name. Instances sort case-insensitively by
 * name.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Buzzsaw.BzLocation.Component
{
    internal class BzLocationReg : ILocation, IComparable
    {
        const string        ACTUAL_URL_VALUE                            = "URL";
        const string        DISPLAY_URL_VALUE                      = "DisplayURL";
        const string        LOCATION_VALUE                            = "location";
        const string        OBJECTTYPE_VALUE                      = "ObjectType";
        const string        USERNAME_VALUE                            = "UserName";
        const string        PASSWORD_VALUE                            = "Password";

        ILocationData _locationData;

        public BzLocationReg(  string displayUrl, string actualUrl, string location, string name,PROJECTPOINTCLIENTLib.PPResourceType ppObjectType, string userName, string password, bool bSaveLogin )
        {
            _locationData = new LocationData();
            _locationData.Init(  displayUrl, actualUrl, location, name,ppObjectType, userName, password, bSaveLogin);
        }

        /// <summary>
        /// Loading needs URL, location and ObjectType as string values and throws otherwise;
        /// DisplayURL falls back to URL. The password is read only when a UserName is present, and
        /// the login counts as saved only if encrypted Password bytes exist. So a key written by
        /// ForceSave(true) without a saved login loads with its user name but with SaveLoginInfo
        /// false.
        /// </summary>
        public BzLocationReg(string name)
        {
            using (RegistryKey  theKey = Registry.CurrentUser.OpenSubKey(_GetRegistryLocation(name)))
            {
                object      value = theKey.GetValue(ACTUAL_URL_VALUE);

                if (!(value is string))
                {
                    throw new System.Exception(string.Format("Could not load BzShortcut ({0}) from Registry ({1})", name, _GetRegistryLocation(name)));
                }

                string  actualUrl = (string)value;
                string  displayUrl = actualUrl;

                value = theKey.GetValue(DISPLAY_URL_VALUE);
                if (value is string)
                {
                    displayUrl = (string)value;
                }

                value = theKey.GetValue(LOCATION_VALUE);
                if (!(value is string))
                {
                    throw new System.Exception(string.Format("Could not load BzShortcut ({0}) from Registry ({1})", name, _GetRegistryLocation(name)));
                }
                string  location = (string)value;

                value = theKey.GetValue(OBJECTTYPE_VALUE);
                if (!(value is string))
                {
                    throw new System.Exception(string.Format("Could not load BzShortcut ({0}) from Registry ({1})", name, _GetRegistryLocation(name)));
                }
                // _Save stores ObjectType as the enum member's name, so Enum.Parse maps it back; a
                // name not in the enum throws ArgumentException.
                PROJECTPOINTCLIENTLib.PPResourceType    objectType = (PROJECTPOINTCLIENTLib.PPResourceType) Enum.Parse(typeof(PROJECTPOINTCLIENTLib.PPResourceType), (string)value);

                string  userName = "";
                string  password = "";
                bool    bSaveLogin = false;
                value = theKey.GetValue(USERNAME_VALUE);
                if (value is string)
                {
                    userName = (string)value;

                    value = theKey.GetValue(PASSWORD_VALUE);
                    if (value is byte[])
                    {
                        password = API.DecryptString((byte[])value);
                        bSaveLogin = true;
                    }
                }

                _locationData = new LocationData();
                _locationData.Init( displayUrl, actualUrl, location, name, objectType, userName, password, bSaveLogin);
            }
        }

        #region IComparable Members

        int IComparable.CompareTo(object obj2)
        {
            // An argument that is not a BzLocationReg throws InvalidCastException from this cast.
            // The comparison ignores case, so "Alpha" and "alpha" sort as equal.
            BzLocationReg  location2 = (BzLocationReg) obj2;

            return string.Compare(_locationData.Name, location2._locationData.Name, true);
        }

        #endregion

        #region ILocation Members

        void ILocation.Save()
        {
            _Save(false);
        }

        bool ILocation.AlreadyExists()
        {
            // OpenSubKey returns null for a missing key, so existence is judged by the current
            // Name only.
            using (RegistryKey theKey = Registry.CurrentUser.OpenSubKey(_GetRegistryLocation(_locationData.Name)))
            {
                return (theKey != null);
            }
        }

        void ILocation.Delete()
        {
            _Delete();
        }

        void ILocation.Rename(string newName)
        {
            // The key path comes from Name, so the old key must be removed before the name
            // changes. The data is then rewritten under the new name, following the same
            // saved-login rules as Save.
            _Delete();

            _locationData.Name = newName;
            _Save(false);
        }

        ILocationData ILocation.LocationData
        {
            get
            {
                return _locationData;
            }
        }
        #endregion

        #region Internal Functions

        internal void ForceSave(bool bForceSaveUsername)
        {
            _Save(bForceSaveUsername);
        }
        #endregion


        #region Private Functions

        private string _GetRegistryLocation(string name)
        {
            return API.SHORTCUT_REG_LOCATION + name;
        }

        /// <summary>
        /// With SaveLoginInfo set, both the user name and the encrypted password are written.
        /// Otherwise the password value is removed, and the user name is kept only when
        /// bForceSaveUsername is true. Each DeleteValue is guarded by GetValue because
        /// RegistryKey.DeleteValue throws when the value is absent.
        /// </summary>
        private void _Save(bool bForceSaveUsername)
        {
            using (RegistryKey  theKey = API.BuildRegistryTree(Registry.CurrentUser, _GetRegistryLocation(_locationData.Name)))
            {
                theKey.SetValue(ACTUAL_URL_VALUE, _locationData.ActualUrl);
                theKey.SetValue(DISPLAY_URL_VALUE, _locationData.DisplayUrl);
                theKey.SetValue(LOCATION_VALUE, _locationData.Folder);
                theKey.SetValue(OBJECTTYPE_VALUE, _locationData.PPObjectType.ToString());

                if (_locationData.SaveLoginInfo)
                {
                    theKey.SetValue(USERNAME_VALUE, _locationData.Username);

                    byte[]  encryptedData = API.EncryptString(_locationData.Password);
                    theKey.SetValue(PASSWORD_VALUE, encryptedData);
                }
                else
                {
                    if (bForceSaveUsername)
                    {
                        theKey.SetValue(USERNAME_VALUE, _locationData.Username);
                    }
                    else
                    {
                        if (theKey.GetValue(USERNAME_VALUE) != null)
                        {
                            theKey.DeleteValue(USERNAME_VALUE);
                        }
                    }
                    if (theKey.GetValue(PASSWORD_VALUE) != null)
                    {
                        theKey.DeleteValue(PASSWORD_VALUE);
                    }
                }
            }
        }

        private void _Delete()
        {
            using (RegistryKey  theKey = Registry.CurrentUser.OpenSubKey(API.SHORTCUT_REG_LOCATION, true))
            {
                // DeleteSubKeyTree removes the shortcut's key together with any subkeys beneath
                // it.
                theKey.DeleteSubKeyTree(_locationData.Name);
            }
        }

        #endregion

    }
}
