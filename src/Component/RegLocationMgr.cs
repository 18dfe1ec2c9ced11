/*
 * Provides the registry-backed location manager. Listing turns each subkey under the shortcut
 * registry location into a BzLocationReg and returns them sorted. Before each listing, an import
 * step copies older project site entries from the current user's registry into new locations. A
 * flag value guards the import so it runs only while that value is absent. Reading and creating
 * single locations go straight to BzLocationReg constructors.
 */
namespace Autodesk.Buzzsaw.BzLocation.Component
{
	// using statements
	using System;
	using System.Runtime.InteropServices;

	using System.Collections;
	using System.Security.Principal;

	using Autodesk.AutoCAD.Runtime;

	using ppc = PROJECTPOINTCLIENTLib;

	[Guid("0022B6C2-75E7-4522-9F31-4F01BB5243FF")]
	public class RegLocationMgr : ILocationMgr
	{
		/*
		 * Construction
		 */
		public RegLocationMgr()
		{

		}

		/*
		 * Interface ILocationMgr
		 */
		ILocation[] ILocationMgr.GetLocations()
		{
			// The import runs before enumeration so that any copied entries show up in this same
			// listing.
			_CopyACProjectLocations();

			ArrayList locations = new ArrayList();
			using (RegistryKey locsKey = Registry.CurrentUser.OpenSubKey(API.SHORTCUT_REG_LOCATION))
			{
				if (locsKey != null)
				{
					foreach (string locationName in locsKey.GetSubKeyNames())
					{
						// A subkey whose constructor throws is skipped silently, so one unreadable
						// entry does not hide the others.
						try
						{
							BzLocationReg reg = new BzLocationReg(locationName);
							locations.Add(reg);
						}
						catch (System.Exception)
						{

						}
					}
				}
			}
			// ArrayList.Sort orders the elements by their own IComparable implementation.
			locations.Sort();
			return locations.ToArray(typeof(ILocation)) as ILocation[];
		}

		LocationMgrType ILocationMgr.LocationManagerType
		{
			get
			{
				return LocationMgrType.Registry;
			}
		}

		ILocation ILocationMgr.ReadLocationByName(string locationName)
		{
			return new BzLocationReg(locationName);
		}

		ILocation ILocationMgr.CreateLocation(string displayUrl, string actualUrl, string location, string name, ppc.PPResourceType ppObjectType, string userName, string password, bool bSaveLogin)
		{
			return new BzLocationReg(displayUrl, actualUrl, location, name, ppObjectType, userName, password, bSaveLogin);
		}

		string ILocationMgr.GetSavedLocationName()
		{
			// The saved location name is the current Windows account name, not a stored location.
			return WindowsIdentity.GetCurrent().Name;
		}

		private void _CopyACProjectLocations()
		{
			API.BuildRegistryTree(Registry.CurrentUser, API.ACPROJECT_VALUES_COPIED_KEY);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(API.ACPROJECT_VALUES_COPIED_KEY, true))
			{
				if ((key != null) && (key.GetValue(API.ACPROJECT_VALUES_COPIED_VALUE) == null))
				{
					// The flag is written before any entry is copied, so a failure partway through
					// will not repeat the import on the next call.
					key.SetValue(API.ACPROJECT_VALUES_COPIED_VALUE, true);

					using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(API.ACPROJECT_USER_SITES_KEY))
					{
						if (userKey != null)
						{
							foreach (string locationName in userKey.GetSubKeyNames())
							{
								using (RegistryKey locSubKey = userKey.OpenSubKey(locationName))
								{
									_CopyACProjectLocation(locSubKey);
								}
							}
						}
					}
				}
			}
		}

		private void _CopyACProjectLocation(RegistryKey srcKey)
		{
			// Values are read as raw bytes and decoded as UTF-16. A value stored as any other
			// registry type becomes null through the cast.
			byte[] passwordValue = srcKey.GetValue(API.ACPROJECT_PASSWORD_VALUE) as byte[];
			byte[] userValue = srcKey.GetValue(API.ACPROJECT_USER_VALUE) as byte[];
			byte[] urlValue = srcKey.GetValue(API.ACPROJECT_URL_VALUE) as byte[];
			byte[] nameValue = srcKey.GetValue(API.ACPROJECT_NAME_VALUE) as byte[];
			byte[] folderValue = srcKey.GetValue(API.ACPROJECT_DEFAULT_FOLDER_VALUE) as byte[];

			// Entries without a URL are not imported.
			if (urlValue != null)
			{
				string url = System.Text.Encoding.Unicode.GetString(urlValue);

				string siteName;
				if (nameValue != null)
				{
					siteName = System.Text.Encoding.Unicode.GetString(nameValue);
				}
				else
				{
					siteName = API.GetSiteNameFromUrl(url);
				}
				// A missing or zero-length value leaves an empty credential or the root folder
				// "/".
				string password = "";
				string userName = "";
				string folder = "/";
				if ((passwordValue != null) && (passwordValue.Length > 0))
				{
					password = System.Text.Encoding.Unicode.GetString(passwordValue);
				}
				if ((userValue != null) && (userValue.Length > 0))
				{
					userName = System.Text.Encoding.Unicode.GetString(userValue);
				}
				if ((folderValue != null) && (folderValue.Length > 0))
				{
					folder = System.Text.Encoding.Unicode.GetString(folderValue);
				}

				// The type defaults to site. The server is queried only when a user name exists,
				// and the default stays if that lookup returns null.
				ppc.PPResourceType resourceType = ppc.PPResourceType.PPResourceType_SITE;
				if (userName.Length > 0)
				{
					ppc.IPPResource siteResource = API.GetResource(url, userName, password, folder);
					if (siteResource != null)
					{
						resourceType = siteResource.Type;
					}
				}

				// Login info is saved only when a non-empty password was imported.
				bool saveLoginInfo = password.Length > 0;
				BzLocationReg reg = new BzLocationReg(url, url, folder, siteName, resourceType, userName, password, saveLoginInfo);
				string sitenameBase = siteName;
				int count = 1;
				// Name collisions get numbered suffixes: if "Site" exists, the loop tries
				// "Site_1", then "Site_2", until a free name is found.
				while (((ILocation)reg).AlreadyExists())
				{
					siteName = sitenameBase + "_" + count.ToString();
					reg = new BzLocationReg(url, url, folder, siteName, resourceType, userName, password, saveLoginInfo);
					++count;
				}
				reg.ForceSave(true);
			}
		}

	}
}
