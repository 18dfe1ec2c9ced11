/*
 * Groups logins by site in a sorted list whose keys are compared as sites; looking up a site
 * returns every login matching it, or null if none does.
 */
using System.Collections;
using Autodesk.Buzzsaw.BzLocation.Component;

namespace Autodesk.Buzzsaw.BzLocation
{
	internal class LoginList
	{
		private SortedList _loginList;

		public LoginList(ILogin[] logins)
		{
			_loginList = new SortedList(new SiteComparer());
			foreach (ILogin login in logins)
			{
				// The first login for a site becomes the key; later matching logins are only
				// appended.
				if (!_loginList.ContainsKey(login)) _loginList.Add(login, new ArrayList());
				((ArrayList) _loginList[login]).Add(login);
			}
		}

		public ILogin[] GetLoginsForSite(ISite site)
		{
			if (_loginList.ContainsKey(site)) return (ILogin[]) ((ArrayList) _loginList[site]).ToArray(typeof(ILogin));
			else return null;
		}

		private class SiteComparer : IComparer
		{
			/// <summary>
			/// Casts both keys to ISite, so ordering and equality come from API.CompareSites.
			/// </summary>
			int IComparer.Compare(object x, object y)
			{
				return API.CompareSites((ISite) x, (ISite) y);
			}
		}
	}
}
