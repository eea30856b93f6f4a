/*
 * Small helpers: a readable operating system name, and an index search over any sequence.
 */
using System;
using System.Collections.Generic;

namespace Common
{
	public static class OSUtil
	{
		public static string GetOperatingSystemFullName()
		{
			// Adds " 64-bit" or " 32-bit" after the version string, chosen by the bitness of the
			// OS rather than of the process.
			return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
		}
	}
}

namespace Common.Extensions
{
	public static class Extensions
	{
		/// <summary>
		/// The position of the first item equal to item, or -1.
		/// </summary>
		public static int FirstIndexOf<T>(this IEnumerable<T> items, T item)
		{
			var index = 0;
			foreach (var candidate in items)
			{
				// Uses the type's default equality, so for [3, 5, 5] and 5 the result is 1, and a
				// null item matches the first null.
				if (EqualityComparer<T>.Default.Equals(candidate, item))
				{
					return index;
				}
				index++;
			}
			return -1;
		}
	}
}
