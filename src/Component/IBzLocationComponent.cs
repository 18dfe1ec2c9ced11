namespace Autodesk.Buzzsaw.BzLocation.Component
{
	// using statements
	using System;
	using System.Runtime.InteropServices;

	using ppc = PROJECTPOINTCLIENTLib;

	/// <summary>
	/// Reported by each manager through LocationManagerType to tell which store backs it.
	/// </summary>
	public enum LocationMgrType
	{
		Registry,
		Sheetset
	}

	/*
	 * interface IBzLocationComponent - component level interface for registry locations
	 */
	[Guid("96AF61EC-D3D6-4892-967F-3F3C79C7F7D2")]
	public interface IBzLocationComponent
	{
		/// <summary>
		/// Each dialog returns the location chosen or created, reading and writing through the
		/// manager passed in.
		/// </summary>
		ILocation LaunchManageLocationsDlg(IntPtr parentWindow, ILocation initialLocation, ILocationMgr locMgr);

		ILocation LaunchAddLocationDlg(IntPtr parentWindow, ILocationMgr locMgr);

		ILocation LaunchLoginDlg(IntPtr parentWindow, ILocation initialLocation, ILocationMgr locMgr);

		/// <summary>
		/// Returns the logins held for the current session whose site matches the given URL.
		/// </summary>
		ILogin[] GetLoginsForSessionByUrl(string siteUrl);

		ILogin[] GetAllLoginsForSession();

	}

	/*
	 * interface ISite - general site interface
	 */
	[Guid("BAF69185-1BBF-4d97-92FE-279661719B22")]
	public interface ISite
	{
		// site name
		string SiteName { get; }
		// 'server' portion of URL
		string ActualServerName { get; }
		// URL used to connect to site
		string ActualUrl { get; }
		// server name (apparent server name sent to clients)
		string DisplayServerName { get; }
		// URL displayed to user
		string DisplayUrl { get; }

		/// <summary>
		/// Returns an ordering value for sorting and matching sites, in the manner of IComparer.
		/// </summary>
		int Compare(ISite s2);

		int Port { get; }
	};

	/*
	 * interface ILocationData - accessors to private members of location
	 */
	[Guid("37E32037-3A81-484c-879C-34CA4B96C7DB")]
	public interface ILocationData
	{
		/// <summary>
		/// Sets every field at once. The display URL is what the user sees, and the actual URL is
		/// what is connected to.
		/// </summary>
		void Init(string displayUrl, string actualUrl, string location,
			string name, ppc.PPResourceType ppObjectType, string userName, string password, bool bSaveLoginInfo);

		// location name
		string Name
		{
			get;
			set;
		}

		// site (server) name, not site URL
		string SiteName { get; }

		// display (URL) server name
		string DisplayServerName { get; }

		// actual (URL) server name
		string ActualServerName { get; }

		// display URL
		string DisplayUrl { get; }

		// actual URL
		string ActualUrl { get; }

		// default project root folder
		string Folder { get; }

		// default user name for this resource
		string Username { get; }

		// default password
		string Password { get; }

		// type of ProjectPoint object (site, subsite, project, projgroup)
		ppc.PPResourceType PPObjectType { get; }

		// indicates whether the login information is to be saved
		bool SaveLoginInfo { get; }

		// used to compare two sites (by Name)
		ISite Site { get; }
	};

	/// <summary>
	/// A site paired with the credentials used to reach it.
	/// </summary>
	[Guid("FB40387A-44D9-4838-BEC3-2B4EBB175F27")]
	public interface ILogin: ISite
	{
		// default user name for this site
		string UserName { get; }

		// default password for this site
		string Password { get; }

	}

	/*
	 * interface ILocation - interface for an individual location
	 */
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("A17694D2-B00A-433b-A4DF-CA85FF12B0A1")]
	public interface ILocation
	{
		// accessors to private members of location
		ILocationData LocationData { get; }

		// save to persistent store
		void Save();

		// determine if the location already exists
		bool AlreadyExists();

		// delete existing location
		void Delete();

		// rename the location
		void Rename(string newName);
	}

	/*
	 * interface ILocationMgr - interface for the location manager
	 */
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("BA1730B0-1583-45fd-A5E4-309525E8FF28")]
	public interface ILocationMgr
	{
		/// <summary>
		/// Tells callers which store this manager reads and writes, such as the registry or a sheet
		/// set.
		/// </summary>
		LocationMgrType LocationManagerType { get; }

		/// <summary>
		/// Returns the stored locations in sorted order.
		/// </summary>
		ILocation[] GetLocations();

		ILocation ReadLocationByName(string locationName);

		ILocation CreateLocation(string displayUrl, string actualUrl, string location, string name, 
			ppc.PPResourceType ppObjectType, string userName, string password, bool bSaveLogin);

		/// <summary>
		/// Gives the name under which saved locations are grouped. The registry manager uses the
		/// current Windows account name.
		/// </summary>
		string GetSavedLocationName();
	}

} // namespace Autodesk.Buzzsaw.BzLocation.Component
