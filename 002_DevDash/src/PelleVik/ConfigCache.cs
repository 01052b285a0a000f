using System.Collections.Generic;
using System.Security.Cryptography;
using DevDash.Models;
using DiskCache = DevDash.DiskCache<System.Collections.Generic.List<DevDash.Models.ConfigMap>>;

namespace DevDash.PelleVik
{
	/// <summary>
	/// Cache for getting config map from StackifyAPI
	/// </summary>
	class ConfigCache : DiskCache
	{
		private readonly string appid;

		public ConfigCache(string appid) : base(false, null)
		{
			this.appid = appid;

		}

		/// <summary>
		/// The file is this cache's own, so the default config's null id reads it too.
		/// </summary>
		public new List<ConfigMap> GetFromCache(string id)
		{
			return GetFromCache<List<ConfigMap>>(GetItemPath(id), UseEncryption);
		}

		/// <summary>
		/// Every item gets the same id, the appid.
		/// </summary>
		public override string GetId(List<ConfigMap> item)
		{
			return this.appid;
		}

		protected override string GetItemPath(List<ConfigMap> item)
		{
			// Both overloads give one file per folder, so all items and ids share
			// ProfileClientConfig.txt.
			return $"{this.GetFolder()}ProfileClientConfig.txt";
		}

		protected override string GetItemPath(string id)
		{
			return $"{this.GetFolder()}ProfileClientConfig.txt";
		}

		public override string GetFolder()
		{
			string folder;

			// A null or blank appid uses the base directory itself. Otherwise configs\{appid}\ is
			// appended directly, which relies on the base directory ending in a separator.
			if (string.IsNullOrWhiteSpace(this.appid))
			{
				folder = DataManager.GetBaseDirectory();
			}
			else
			{
				folder = $"{DataManager.GetBaseDirectory()}configs\\{this.appid}\\";
			}
			return folder;
		}

	}
}
