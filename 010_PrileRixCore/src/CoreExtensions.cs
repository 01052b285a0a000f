using System;
using System.Security.Cryptography;
using System.Text;

namespace PrileRix.Core
{
	public static class CoreExtensions
	{
		/// <summary>
		/// MD5 of the UTF-8 text as 32 lower-case hex digits.
		/// </summary>
		public static string GetMD5Checksum(this string value)
		{
			using (var md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLower();
			}
		}
	}
}
