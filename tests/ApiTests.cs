/*
 * Exercises the API's sign-in and shortcut calls against the demo site and the per-test sites that
 * TestEnvironment sets up. The tests check the ILogin a session yields, the resource names a
 * refused login carries, the recent-site and saved-login records, and the result codes of shortcut
 * creation. Every test derives from TestEnvironment, so it starts with the registry keys and
 * user.dat folder emptied. Shortcuts are written through a RegLocationMgr and read back by name.
 */
using Autodesk.Buzzsaw.BzLocation.Component;
using PROJECTPOINTCLIENTLib;
using Xunit;

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    public class ApiTests : TestEnvironment
    {
        /// <summary>
        /// Shortcut creation and the read-back checks below both go through this manager.
        /// </summary>
        ILocationMgr _mgr = new RegLocationMgr();

        [Fact]
        public void GoodAccountGivesSessionAndItsLogin()
        {
            ILogin login;
            Assert.NotNull(API.CreateSession(new BzSite(DemoUrl, DemoUrl), "demo", "demo", false, out login));

            // Comparing arrays checks all four login fields in one assertion, and a mismatch shows
            // every value.
            Assert.Equal(new object[] { DemoUrl, "demo", "demo", "demo" }, new object[] { login.ActualUrl, login.SiteName, login.UserName, login.Password });
            Assert.Same(login, API.GetAllLoginsFromSession()[0]);
            // The session's logins are found by URL without regard to case, and an unrelated URL
            // gives an empty result rather than null.
            Assert.Contains(login, API.GetAllLoginsFromSession(DemoUrl.ToUpper()));
            Assert.Empty(API.GetAllLoginsFromSession("https://localhost/elsewhere"));

            // an http URL signs in to the site's WebDAV URL, the one its login names
            Assert.NotNull(API.CreateSession(new BzSite("http://localhost/client/demo", "http://localhost/client/demo"), "demo", "demo", false, out login));
            // The login names DemoUrl as its actual URL, not the http URL that was passed in.
            Assert.Equal(DemoUrl, login.ActualUrl);
        }

        [Theory]
        [InlineData("demo", "wrong")]
        [InlineData("", "demo")]
        public void RefusedLoginThrowsWithLoginErrorTexts(string user, string password)
        {
            ILogin login;
            // A wrong password and an empty user name are refused with the same exception. It
            // carries resource names rather than text, and the next checks require both names to
            // resolve to non-empty strings.
            BzLocException e = Assert.Throws<BzLocException>(() => API.CreateSession(new BzSite(DemoUrl, DemoUrl), user, password, true, out login));

            Assert.Equal(new string[] { "LoginErrorCaption", "LoginErrorText" }, new string[] { e.CaptionResourceName, e.TextResourceName });
            Assert.NotEmpty(API.GetResourceString(e.CaptionResourceName));
            Assert.NotEmpty(API.GetResourceString(e.TextResourceName));
        }

        [Fact]
        public void ThickUrlIsRemappedAndItsLoginSavedToUserDat()
        {
            // The server that ThickUrl maps to now holds the account ann with password pw.
            UseRemappedSite();
            BzSite site = new BzSite(ThickUrl, ThickUrl);

            ILogin login;
            Assert.NotNull(API.CreateSession(site, "ann", "pw", true, out login));

            // The login records the remapped WebDAV address, not ThickUrl.
            Assert.Equal("https://webdav.buzzsaw.com/site", login.ActualUrl);
            // The recent-site list keeps ThickUrl as given, while the saved login stores the
            // remapped address.
            Assert.Equal(site.ActualUrl, Assert.Single(API.GetMRUSites()).ActualUrl);
            ILogin saved = Assert.Single(API.GetSavedLogins().GetLoginsForSite(site));
            Assert.Equal(new string[] { "https://webdav.buzzsaw.com/site", "ann", "pw" }, new string[] { saved.ActualUrl, saved.UserName, saved.Password });
        }

        [Fact]
        public void SavingAgainWithABlankPasswordKeepsTheSavedOne()
        {
            // the server takes ann's password or, with passwords disabled, none
            UseSite("webdav.buzzsaw.com/site", "ann pw\nann ");
            BzSite site = new BzSite(ThickUrl, ThickUrl);
            ILogin login;
            API.CreateSession(site, "ann", "pw", true, out login);

            // A second sign-in by ann with a blank password succeeds because the site also accepts
            // ann with no password.
            Assert.NotNull(API.CreateSession(site, "ann", "", true, out login));

            // Only one saved login remains for the site, and it still holds the earlier password.
            Assert.Equal("pw", Assert.Single(API.GetSavedLogins().GetLoginsForSite(site)).Password);
        }

        [Fact]
        public void ShortcutIsCreatedOnlyForAnExistingFolderOrFileWithAName()
        {
            ILogin login;
            IPPSession session = API.CreateSession(new BzSite(DemoUrl, DemoUrl), "demo", "demo", false, out login);
            ILocation created;

            // The path has a leading slash, and the shortcut stores it unchanged as its folder.
            Assert.Equal(API.CreateShortcutResult.Ok, API.CreateBuzzsawShortcut(session, DemoUrl, login, "/Drawings", "Plans", false, _mgr, false, out created));
            Assert.Equal("/Drawings", _mgr.ReadLocationByName("Plans").LocationData.Folder);
            Assert.Equal(API.CreateShortcutResult.NameNotSpecified, API.CreateBuzzsawShortcut(session, DemoUrl, login, "/Drawings", "", false, _mgr, false, out created));
            Assert.Equal(API.CreateShortcutResult.LocationNotFound, API.CreateBuzzsawShortcut(session, DemoUrl, login, "/Missing", "Other", false, _mgr, false, out created));
            // A backslash path without a leading slash still finds the file. Reusing the name
            // Plans without the overwrite flag is refused and leaves created null.
            Assert.Equal(API.CreateShortcutResult.ShortcutAlreadyExists, API.CreateBuzzsawShortcut(session, DemoUrl, login, @"Drawings\Levels\Plan.dwg", "Plans", false, _mgr, false, out created));
            Assert.Null(created);
            // With the last flag set, the existing Plans shortcut is replaced, and it now points
            // at a file rather than a folder.
            Assert.Equal(API.CreateShortcutResult.Ok, API.CreateBuzzsawShortcut(session, DemoUrl, login, @"Drawings\Levels\Plan.dwg", "Plans", false, _mgr, true, out created));
            Assert.Equal(PPResourceType.PPRESOURCE_FILE, _mgr.ReadLocationByName("Plans").LocationData.PPObjectType);
            // The site root itself is refused as a shortcut target.
            Assert.Equal(API.CreateShortcutResult.LocationInvalidType, API.CreateBuzzsawShortcut(session, DemoUrl, login, "/", "Root", false, _mgr, false, out created));
        }
    }
}
