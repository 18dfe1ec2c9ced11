/*
 * Checks how RegLocationMgr stores shortcuts in the registry: what a saved location reads back,
 * how renaming and deleting act on it, and when login details are kept. It also covers the order
 * and filtering of GetLocations and the one-time import of sites kept under
 * API.ACPROJECT_USER_SITES_KEY. The import test sets up those sites with a helper, then checks the
 * copied flag that GetLocations leaves behind.
 */
using System.Linq;
using System.Text;
using Autodesk.Buzzsaw.BzLocation.Component;
using PROJECTPOINTCLIENTLib;
using Xunit;

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    public class RegLocationMgrTests : TestEnvironment
    {
        ILocationMgr _mgr = new RegLocationMgr();

        [Fact]
        public void SavedShortcutReadsBackRenamesAndDeletes()
        {
            // With SaveLoginInfo true, every field given to CreateLocation reads back unchanged,
            // including the password.
            _mgr.CreateLocation("http://display/demo", DemoUrl, "/Drawings", "Site Plans", PPResourceType.PPRESOURCE_FOLDER, "demo", "secret", true).Save();

            ILocationData data = _mgr.ReadLocationByName("Site Plans").LocationData;
            Assert.Equal(new object[] { "Site Plans", "http://display/demo", DemoUrl, "/Drawings", PPResourceType.PPRESOURCE_FOLDER, "demo", "secret", true },
                new object[] { data.Name, data.DisplayUrl, data.ActualUrl, data.Folder, data.PPObjectType, data.Username, data.Password, data.SaveLoginInfo });
            Assert.Equal("Site Plans", _mgr.GetLocations().Single().LocationData.Name);

            // Rename keeps the folder and other data under the new name, leaving a single
            // shortcut.
            _mgr.ReadLocationByName("Site Plans").Rename("Plans");
            Assert.Equal("Plans", _mgr.GetLocations().Single().LocationData.Name);
            Assert.Equal("/Drawings", _mgr.ReadLocationByName("Plans").LocationData.Folder);

            _mgr.ReadLocationByName("Plans").Delete();
            Assert.Empty(_mgr.GetLocations());
        }

        [Fact]
        public void WithoutSavedLoginNoUserOrPasswordIsKept()
        {
            ILocation location = _mgr.CreateLocation(DemoUrl, DemoUrl, "/", "Demo", PPResourceType.PPRESOURCE_SITE, "demo", "secret", true);
            location.Save();
            // A second save under the same name with SaveLoginInfo false replaces the first,
            // clearing the user and password rather than keeping the earlier ones.
            _mgr.CreateLocation(DemoUrl, DemoUrl, "/", "Demo", PPResourceType.PPRESOURCE_SITE, "demo", "secret", false).Save();

            ILocationData data = _mgr.ReadLocationByName("Demo").LocationData;
            Assert.Equal(new object[] { "", "", false }, new object[] { data.Username, data.Password, data.SaveLoginInfo });
            // AlreadyExists is true for the first object, since a shortcut of that name is still
            // stored.
            Assert.True(location.AlreadyExists());
        }

        [Fact]
        public void LocationsAreSortedByNameIgnoringCaseAndAnEntryWithoutUrlIsSkipped()
        {
            foreach (string name in new string[] { "beta", "Gamma", "alpha" })
            {
                _mgr.CreateLocation(DemoUrl, DemoUrl, "/", name, PPResourceType.PPRESOURCE_SITE, "", "", false).Save();
            }
            // A key written straight under the shortcut root has a folder and type but no URL, and
            // GetLocations skips it instead of failing.
            using (Microsoft.Win32.RegistryKey broken = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(API.SHORTCUT_REG_LOCATION + "Broken"))
            {
                broken.SetValue("location", "/");
                broken.SetValue("ObjectType", "PPRESOURCE_SITE");
            }

            // The order alpha, beta, Gamma shows that case is ignored; an ordinal sort would put
            // Gamma first.
            Assert.Equal(new string[] { "alpha", "beta", "Gamma" }, _mgr.GetLocations().Select(l => l.LocationData.Name));
        }

        [Fact]
        public void OlderSitesAreImportedOnceWithClashingNamesNumbered()
        {
            // The saved demo shortcut makes the first imported site's name clash.
            _mgr.CreateLocation(DemoUrl, DemoUrl, "/", "demo", PPResourceType.PPRESOURCE_SITE, "", "", false).Save();
            _AddOlderSite("one", DemoUrl, "demo", "demo", "/Drawings");
            _AddOlderSite("two", "https://localhost/other", null, null, null);

            // This first GetLocations runs the import and sets the copied flag.
            ILocation[] locations = _mgr.GetLocations();

            // the next start reads the flag through the path without its trailing backslash
            using (Microsoft.Win32.RegistryKey copied = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(API.ACPROJECT_VALUES_COPIED_KEY.TrimEnd('\\')))
            {
                Assert.Equal("True", copied.GetValue(API.ACPROJECT_VALUES_COPIED_VALUE));
            }
            // The clashing import is renamed demo_1. The other site, stored under key two, takes
            // its name from the last segment of its URL.
            Assert.Equal(new string[] { "demo", "demo_1", "other" }, locations.Select(l => l.LocationData.Name));
            ILocationData imported = locations[1].LocationData;
            Assert.Equal(new object[] { DemoUrl, "/Drawings", PPResourceType.PPRESOURCE_FOLDER, "demo", "demo", true },
                new object[] { imported.ActualUrl, imported.Folder, imported.PPObjectType, imported.Username, imported.Password, imported.SaveLoginInfo });
            // A site without a user, password or folder is imported as the site root.
            Assert.Equal(new object[] { "/", PPResourceType.PPRESOURCE_SITE }, new object[] { locations[2].LocationData.Folder, locations[2].LocationData.PPObjectType });

            // A site added after the flag is set is not imported, so there are still three
            // locations.
            _AddOlderSite("three", "https://localhost/third", null, null, null);
            Assert.Equal(3, _mgr.GetLocations().Length);
        }

        /// <summary>
        /// Values are written as UTF-16 byte arrays. User, password and folder are written together
        /// or not at all, so a null user leaves all three absent.
        /// </summary>
        private static void _AddOlderSite(string key, string url, string user, string password, string folder)
        {
            using (Microsoft.Win32.RegistryKey site = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(API.ACPROJECT_USER_SITES_KEY + key))
            {
                site.SetValue(API.ACPROJECT_URL_VALUE, Encoding.Unicode.GetBytes(url));
                if (user != null)
                {
                    site.SetValue(API.ACPROJECT_USER_VALUE, Encoding.Unicode.GetBytes(user));
                    site.SetValue(API.ACPROJECT_PASSWORD_VALUE, Encoding.Unicode.GetBytes(password));
                    site.SetValue(API.ACPROJECT_DEFAULT_FOLDER_VALUE, Encoding.Unicode.GetBytes(folder));
                }
            }
        }
    }
}
