using System;
using Autodesk.Buzzsaw.BzLocation.Component;

namespace Autodesk.Buzzsaw.BzLocation.Example
{
    /// <summary>
    /// Does the host's part: creates the component and the registry's location manager and calls
    /// them through their interfaces, with no parent window.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            IBzLocationComponent component = new BzLocationComponent();
            ILocationMgr mgr = new RegLocationMgr();
            ILocation location;

            switch (args.Length > 0 ? args[0] : "")
            {
            case "login":
                location = component.LaunchLoginDlg(IntPtr.Zero, null, mgr);
                if (location == null)
                {
                    Console.WriteLine("cancelled");
                    break;
                }
                ILocationData data = location.LocationData;
                Console.WriteLine("{0} {1} {2} {3}", data.DisplayUrl, data.Folder, data.PPObjectType, data.Username);
                Console.WriteLine("{0} login(s) in this session, {1} for {2}", component.GetAllLoginsForSession().Length, component.GetLoginsForSessionByUrl(data.ActualUrl).Length, data.ActualUrl);
                break;

            case "add":
                location = component.LaunchAddLocationDlg(IntPtr.Zero, mgr);
                Console.WriteLine(location == null ? "cancelled" : string.Format("{0} {1} {2}", location.LocationData.Name, location.LocationData.DisplayUrl, location.LocationData.Folder));
                break;

            case "manage":
                location = component.LaunchManageLocationsDlg(IntPtr.Zero, null, mgr);
                Console.WriteLine(location == null ? "none" : string.Format("{0} {1}", location.LocationData.Name, location.LocationData.Folder));
                break;

            case "list":
                foreach (ILocation saved in mgr.GetLocations())
                {
                    ILocationData savedData = saved.LocationData;
                    Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", savedData.Name, savedData.DisplayUrl, savedData.Folder, savedData.PPObjectType, savedData.Username);
                }
                break;

            default:
                Console.Error.WriteLine("usage: Example login|add|manage|list");
                return 2;
            }
            return 0;
        }
    }
}
