using System;
using System.IO;
using Xunit;

// the tests share one registry and application-data folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    /// <summary>
    /// Each test starts with the component's registry keys and user.dat folder emptied, on the demo site
    /// shipped with the stand-in.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        public const string DemoUrl = "https://localhost/demo";
        public const string ThickUrl = "http://projectpoint.buzzsaw.com/site";

        string _sitesRoot;

        protected TestEnvironment()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Autodesk", false);
            string userDatFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectPoint");
            if (Directory.Exists(userDatFolder))
            {
                Directory.Delete(userDatFolder, true);
            }
            Environment.SetEnvironmentVariable("SITES_ROOT", null);
        }

        /// <summary>
        /// Points SITES_ROOT at a site that only the server ThickUrl is remapped to holds, with the
        /// account "ann pw".
        /// </summary>
        protected void UseRemappedSite()
        {
            UseSite("webdav.buzzsaw.com/site", "ann pw");
        }

        /// <summary>
        /// Points SITES_ROOT at a folder of its own holding the site "server/site" with that one
        /// account ("name password"); returns the site's folder.
        /// </summary>
        protected string UseSite(string site, string account)
        {
            _sitesRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string folder = Path.Combine(_sitesRoot, site);
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + ".users", account + "\n");
            Environment.SetEnvironmentVariable("SITES_ROOT", _sitesRoot);
            return folder;
        }

        public void Dispose()
        {
            if (_sitesRoot != null)
            {
                Directory.Delete(_sitesRoot, true);
            }
        }
    }
}
