/*
 * Small helpers: one builds a login account's full login name, and the other finds the directory
 * of the running assembly on disk.
 */
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;
using System.IO;
using System.Reflection;

namespace CyviRel.ComplianceKit.AdvancedNotifications.Util
{
	public static class AdvancedNotificationExtensions
	{
		public static string FullLogin(this LoginAccount loginAccount)
		{
			// With domain "CORP" and user "ann" the result is "CORP\ann"; a blank domain gives
			// just the user name.
			if (!string.IsNullOrWhiteSpace(loginAccount.DomainName))
				return $@"{loginAccount.DomainName}\{loginAccount.UserName}";
			else
				return loginAccount.UserName;
		}

		public static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a file URI, so its path is taken from UriBuilder and unescaped (for
				// example %20 back to a space) before the directory name is taken.
				string codeBase = Assembly.GetExecutingAssembly().CodeBase;
				UriBuilder uri = new UriBuilder(codeBase);
				string path = Uri.UnescapeDataString(uri.Path);
				return Path.GetDirectoryName(path);
			}
		}
	}
}
