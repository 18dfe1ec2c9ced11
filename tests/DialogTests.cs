/*
 * Drives the component's login, add-location and manage-locations dialogs through DialogDriver.
 * Each test launches a dialog and hands Run a list of steps that poll the topmost form, fill in
 * fields and post clicks. The test then checks the returned ILocation and what the RegLocationMgr
 * saved. A step that returns false is retried on the next timer tick, so each lambda first checks
 * that its form or message box is on top. One test also changes a site's folders on disk while its
 * dialog is open.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Buzzsaw.BzLocation.Component;
using PROJECTPOINTCLIENTLib;
using Xunit;
using static Autodesk.Buzzsaw.BzLocation.Tests.DialogDriver;

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    public class DialogTests : TestEnvironment
    {
        /// <summary>
        /// The component launches the dialogs, and the manager is passed to each launch and read
        /// back afterwards.
        /// </summary>
        IBzLocationComponent _component = new BzLocationComponent();
        ILocationMgr _mgr = new RegLocationMgr();

        /// <summary>
        /// A Run step that returns false until a Login form is on top, then fills in the site, user
        /// and given password and posts OK. It returns true as soon as the click is posted,
        /// whatever the server answers, so a following step must check the outcome.
        /// </summary>
        private static bool _SignIn(string password)
        {
            Login login = Top<Login>();
            if (login == null)
            {
                return false;
            }
            Field<ComboBox>(login, "site").Text = DemoUrl;
            Field<TextBox>(login, "user").Text = "demo";
            Field<TextBox>(login, "password").Text = password;
            Click(login, "ok");
            return true;
        }

        [Fact]
        public void LoginDialogReturnsSiteLocationOrStaysOnError()
        {
            // One step is enough when sign-in succeeds: the dialog closes and returns the site
            // root as an ILocation.
            ILocation location = Run(() => _component.LaunchLoginDlg(System.IntPtr.Zero, null, _mgr),
                () => _SignIn("demo"));

            ILocationData data = location.LocationData;
            Assert.Equal(new object[] { DemoUrl, "/", PPResourceType.PPRESOURCE_SITE, "demo" }, new object[] { data.DisplayUrl, data.Folder, data.PPObjectType, data.Username });
            // The sign-in is also kept in the component's session logins, found by the location's
            // actual URL.
            Assert.Equal("demo", _component.GetLoginsForSessionByUrl(data.ActualUrl)[0].UserName);

            // A wrong password shows the login error box. Closing it leaves the Login form on top
            // for the next step, and cancelling that form makes the launch return null.
            Assert.Null(Run(() => _component.LaunchLoginDlg(System.IntPtr.Zero, null, _mgr),
                () => _SignIn("wrong"),
                () => { Form box = MessageBox("LoginErrorCaption"); if (box != null) box.Close(); return box != null; },
                () => { Login login = Top<Login>(); if (login != null) Click(login, "cancel"); return login != null; }));
        }

        [Fact]
        public void LoginDialogFillsTheSavedLoginOfARecentSite()
        {
            // Signing in with the save flag set puts ThickUrl in the recent sites and ann's login
            // in user.dat before the dialog opens.
            UseRemappedSite();
            ILogin saved;
            API.CreateSession(new BzSite(ThickUrl, ThickUrl), "ann", "pw", true, out saved);
            string[] filled = null;

            ILocation location = Run(() => _component.LaunchLoginDlg(System.IntPtr.Zero, null, _mgr),
                () =>
                {
                    Login login = Top<Login>();
                    if (login != null)
                    {
                        // Choosing the first site entry should fill in the saved user and
                        // password, which are captured before OK is posted.
                        Field<ComboBox>(login, "site").SelectedIndex = 0;
                        filled = new string[] { Field<TextBox>(login, "user").Text, Field<TextBox>(login, "password").Text };
                        Click(login, "ok");
                    }
                    return login != null;
                });

            Assert.Equal(new string[] { "ann", "pw" }, filled);
            // The returned location shows ThickUrl but points at the remapped address with the
            // saved user.
            Assert.Equal(new string[] { ThickUrl, "https://webdav.buzzsaw.com/site", "ann" },
                new string[] { location.LocationData.DisplayUrl, location.LocationData.ActualUrl, location.LocationData.Username });
        }

        [Fact]
        public void AddLocationDialogSavesChosenFolderRefusesEmptyNameAndReplacesOnYes()
        {
            // A Plans shortcut to the site root already exists, so saving under that name later
            // clashes.
            _mgr.CreateLocation(DemoUrl, DemoUrl, "/", "Plans", PPResourceType.PPRESOURCE_SITE, "", "", false).Save();
            ILocation location = Run(() => _component.LaunchAddLocationDlg(System.IntPtr.Zero, _mgr),
                () => _SignIn("demo"),
                () =>
                {
                    NewLocationShortcut dialog = Top<NewLocationShortcut>();
                    // The step waits until the root lists a Drawings child. An exception here,
                    // such as Single meeting a duplicate, is caught by Run and fails the test.
                    TreeNode folder = dialog == null ? null : Field<TreeView>(dialog, "tree").Nodes[0].Nodes.Cast<TreeNode>().SingleOrDefault(n => n.Text == "Drawings");
                    if (folder != null)
                    {
                        folder.TreeView.SelectedNode = folder;
                        Click(dialog, "ok");
                    }
                    return folder != null;
                },
                () => { Form box = MessageBox("NameNotSpecifiedCaption"); if (box != null) box.Close(); return box != null; },
                () =>
                {
                    // OK with no name shows the name-not-specified box. Once it is closed, the
                    // dialog is back on top, so the name can be typed and OK posted again.
                    NewLocationShortcut dialog = Top<NewLocationShortcut>();
                    if (dialog != null)
                    {
                        Field<TextBox>(dialog, "name").Text = "Plans";
                        Click(dialog, "ok");
                    }
                    return dialog != null;
                },
                () => { Form box = MessageBox("ShortcutAlreadyExistsCaption"); if (box != null) Answer(box, DialogResult.Yes); return box != null; });

            // Answering Yes to the already-exists box replaces the older Plans, which now points
            // at the chosen folder rather than the site root.
            Assert.Equal("Plans", location.LocationData.Name);
            ILocationData saved = _mgr.ReadLocationByName("Plans").LocationData;
            Assert.Equal(new object[] { DemoUrl, "/Drawings", PPResourceType.PPRESOURCE_FOLDER }, new object[] { saved.DisplayUrl, saved.Folder, saved.PPObjectType });
        }

        [Fact]
        public void AddLocationDialogStillLoadsAFolderAfterFiveListingsFail()
        {
            // A separate site with the account demo/demo is used, so its folders can be changed on
            // disk during the test. Five folders each hold one subfolder, and Drawings/Levels will
            // hold a file.
            string site = UseSite("localhost/demo", "demo demo");
            foreach (string folder in new string[] { "A/1", "B/1", "C/1", "D/1", "E/1", "Drawings/Levels" })
            {
                Directory.CreateDirectory(Path.Combine(site, folder));
            }
            File.WriteAllText(Path.Combine(site, "Drawings/Levels/Plan.dwg"), "");
            ProjectPointTree tree = null;
            // Finds the child under the top-level folder named by the path's first segment. The
            // tree is assigned in the second step, before any step calls this.
            System.Func<string, TreeNode> node = path => tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == path.Split('/')[0]).Nodes[0];

            Assert.Null(Run(() => _component.LaunchAddLocationDlg(System.IntPtr.Zero, _mgr),
                () => _SignIn("demo"),
                () =>
                {
                    NewLocationShortcut dialog = Top<NewLocationShortcut>();
                    tree = dialog == null ? null : Field<ProjectPointTree>(dialog, "tree");
                    // The step waits until all six top-level folders are listed under the root,
                    // then expands it.
                    bool listed = tree != null && tree.Nodes[0].Nodes.Count == 6;
                    if (listed)
                    {
                        tree.Nodes[0].Expand();
                    }
                    return listed;
                },
                () => tree.Nodes[0].Nodes.Cast<TreeNode>().All(n => n.Nodes.Count == 1),
                () =>
                {
                    // five folders go from the server, and each is then opened
                    foreach (string folder in new string[] { "A/1", "B/1", "C/1", "D/1", "E/1" })
                    {
                        Directory.Delete(Path.Combine(site, folder));
                        // Selecting a node asks the server for its contents, and with its folder
                        // just deleted, that listing fails.
                        tree.SelectedNode = node(folder);
                    }
                    return true;
                },
                () => { tree.SelectedNode = node("Drawings/Levels"); return true; },
                () =>
                {
                    // After those five failures, Levels still loads its one file. The step polls
                    // until that child appears, then cancels, so the launch returns null.
                    bool loaded = node("Drawings/Levels").Nodes.Count == 1;
                    if (loaded)
                    {
                        Click(Top<NewLocationShortcut>(), "cancel");
                    }
                    return loaded;
                }));
        }

        [Fact]
        public void ManageDialogSelectsInitialReturnsChosenAndDeletes()
        {
            // Alpha is a folder shortcut and Beta the site root, and the list shows them in name
            // order.
            _mgr.CreateLocation(DemoUrl, DemoUrl, "/Drawings", "Alpha", PPResourceType.PPRESOURCE_FOLDER, "", "", false).Save();
            _mgr.CreateLocation(DemoUrl, DemoUrl, "/", "Beta", PPResourceType.PPRESOURCE_SITE, "", "", false).Save();
            string initiallySelected = null;

            ILocation chosen = Run(() => _component.LaunchManageLocationsDlg(System.IntPtr.Zero, _mgr.ReadLocationByName("Beta"), _mgr),
                () =>
                {
                    ManageLocationShortcuts dialog = Top<ManageLocationShortcuts>();
                    if (dialog != null)
                    {
                        ListView list = Field<ListView>(dialog, "list");
                        // The location passed to the launch is selected when the dialog opens.
                        // Deselecting index 1 and selecting index 0 moves the choice from Beta to
                        // Alpha, which relies on that order.
                        initiallySelected = list.SelectedItems[0].Text;
                        list.Items[1].Selected = false;
                        list.Items[0].Selected = true;
                        Click(dialog, "ok");
                    }
                    return dialog != null;
                });
            Assert.Equal("Beta", initiallySelected);
            // OK returns the shortcut selected at that moment.
            Assert.Equal("Alpha", chosen.LocationData.Name);

            // Opened on Alpha, delete removes it after Yes in the confirm box. The step then polls
            // until one item is left and cancels, so the launch returns null but the deletion
            // stays.
            Assert.Null(Run(() => _component.LaunchManageLocationsDlg(System.IntPtr.Zero, chosen, _mgr),
                () => { Form dialog = Top<ManageLocationShortcuts>(); if (dialog != null) Click(dialog, "delete"); return dialog != null; },
                () => { Form box = MessageBox("DeleteShortcutCaption"); if (box != null) Answer(box, DialogResult.Yes); return box != null; },
                () =>
                {
                    ManageLocationShortcuts dialog = Top<ManageLocationShortcuts>();
                    bool deleted = dialog != null && Field<ListView>(dialog, "list").Items.Count == 1;
                    if (deleted)
                    {
                        Click(dialog, "cancel");
                    }
                    return deleted;
                }));
            Assert.Equal("Beta", _mgr.GetLocations().Single().LocationData.Name);
        }
    }
}
