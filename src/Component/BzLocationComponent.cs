/*
 * Exposes the location dialogs to callers that hold only a native window handle. Each interface
 * method turns the handle into a Windows Forms parent, shows modal dialogs through API.ShowDialog
 * and returns the resulting ILocation, or null when the user backs out. Adding a shortcut goes
 * through ShowNewShortcutDialog, which chains a login dialog into the shortcut dialog and passes
 * the signed-in session between them. Login lookups pass straight through to API.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Autodesk.Buzzsaw.BzLocation.Component
{
    [Guid("72C80F58-EF93-4dbe-9A38-F22966BDCE99")]
    public class BzLocationComponent : IBzLocationComponent
    {
        /// <summary>
        /// Returns null unless both dialogs end with OK and the login produced a session. When
        /// locationToModify is given, its name seeds the second dialog; otherwise the name starts
        /// empty.
        /// </summary>
        internal static ILocation ShowNewShortcutDialog(Control parentWindow, ILocationMgr locMgr, ILocation locationToModify)
        {
            Login   login = new Login(locationToModify, locMgr);

            if (API.ShowDialog(parentWindow, login) == DialogResult.OK)
            {
                if (login.Session != null)
                {
                    string      location = "";
                    if (locationToModify != null)
                    {
                        location = locationToModify.LocationData.Name;
                    }

                    NewLocationShortcut    newShortcut = new NewLocationShortcut(locMgr, login.Session, login.SiteName, login.LoggedInCredentials, location, login.SaveLogin);

                    if (API.ShowDialog(parentWindow, newShortcut) == DialogResult.OK)
                    {
                        return newShortcut.NewLocation;
                    }
                }
            }

            return null;
        }

        #region IBzLocationComponent Members

        ILocation IBzLocationComponent.LaunchManageLocationsDlg(IntPtr parentWindowHandle, ILocation initialLocation, ILocationMgr locMgr)
        {
            // Control.FromHandle gives null when the handle belongs to no Windows Forms control,
            // so parentWindow can be null here.
            Control parentWindow = Control.FromHandle(parentWindowHandle);

            ManageLocationShortcuts shortcutsDlg = new ManageLocationShortcuts(locMgr, initialLocation);
            API.ShowDialog(parentWindow, shortcutsDlg);
            // The dialog's result is ignored; whatever SelectedLocation holds after it closes is
            // returned.
            return shortcutsDlg.SelectedLocation;
        }

        ILocation IBzLocationComponent.LaunchAddLocationDlg(IntPtr parentWindowHandle, ILocationMgr locMgr)
        {
            return ShowNewShortcutDialog(Control.FromHandle(parentWindowHandle), locMgr, null);
        }

        ILocation IBzLocationComponent.LaunchLoginDlg(IntPtr parentWindowHandle, ILocation initialLocation, ILocationMgr locMgr)
        {
            Control     parentWindow = Control.FromHandle(parentWindowHandle);

            Login  loginDlg = new Login(initialLocation, locMgr);
            API.ShowDialog(parentWindow, loginDlg);

            ILogin  login = loginDlg.LoggedInCredentials;
            ILocation       tempLoc = null;
            if (login != null)
            {
                // Credentials are used whenever LoggedInCredentials is set, whatever the dialog
                // returned. The new location points at the site root ("/") with an empty name.
                tempLoc = locMgr.CreateLocation(login.DisplayUrl, login.ActualUrl, "/", "", PROJECTPOINTCLIENTLib.PPResourceType.PPRESOURCE_SITE, login.UserName, login.Password, loginDlg.SaveLogin);
            }

            return tempLoc;
        }

        ILogin[] IBzLocationComponent.GetLoginsForSessionByUrl(string siteUrl)
        {
            return API.GetAllLoginsFromSession(siteUrl);
        }

        ILogin[] IBzLocationComponent.GetAllLoginsForSession()
        {
            return API.GetAllLoginsFromSession();
        }
        #endregion
    }
}
