using System;
using System.IO;
using Xunit;

// the tests share one registry and application-data folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.Buzzsaw.BzLocation.Tests
{
    /// <summary>
    /// Each test starts from an empty HKCU\Software\Autodesk and user.dat folder, on the demo site
    /// shipped with the stand-in.
    /// </summary>
    public abstract class TestEnvironment
    {
        public const string DemoUrl = "https://localhost/demo";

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
    }
}
