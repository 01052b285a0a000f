// Stand-in for IIS's management API (Microsoft.Web.Administration), which is not served and has no
// IIS to manage here: only the members the host calls. It reads the sites, applications and virtual
// directories of %windir%\system32\inetsrv\config\applicationHost.config, and an application's
// appSettings from the web.config in its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	public sealed class ServerManager : IDisposable
	{
		public List<Site> Sites { get; } = new List<Site>();

		/// <summary>
		/// Reads this machine's server configuration (the host asks only for "localhost").
		/// </summary>
		public static ServerManager OpenRemote(string serverName)
		{
			string path = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "system32", "inetsrv", "config", "applicationHost.config");
			XElement sites = Load(path).Root.Element("system.applicationHost").Element("sites");
			string defaultPool = (string)sites.Element("applicationDefaults")?.Attribute("applicationPool");
			var manager = new ServerManager();
			foreach (XElement site in sites.Elements("site"))
			{
				string sitePool = (string)site.Element("applicationDefaults")?.Attribute("applicationPool") ?? defaultPool;
				manager.Sites.Add(new Site
				{
					Id = (long)site.Attribute("id"),
					Name = (string)site.Attribute("name"),
					Applications = site.Elements("application").Select(app => new Application
					{
						Path = (string)app.Attribute("path"),
						ApplicationPoolName = (string)app.Attribute("applicationPool") ?? sitePool,
						VirtualDirectories = app.Elements("virtualDirectory").Select(dir => new VirtualDirectory
						{
							Path = (string)dir.Attribute("path"),
							PhysicalPath = (string)dir.Attribute("physicalPath"),
						}).ToList(),
					}).ToList(),
				});
			}
			return manager;
		}

		internal static XDocument Load(string file)
		{
			using (var stream = File.OpenRead(file))
				return XDocument.Load(stream);
		}

		public void Dispose() { }
	}

	public class Site
	{
		public long Id { get; set; }
		public string Name { get; set; }
		public List<Application> Applications { get; set; }
	}

	public class Application
	{
		public string Path { get; set; }
		public string ApplicationPoolName { get; set; }
		public List<VirtualDirectory> VirtualDirectories { get; set; }

		/// <summary>
		/// The application's web.config, in the physical folder of its root virtual directory.
		/// </summary>
		public Configuration GetWebConfiguration()
		{
			VirtualDirectory root = VirtualDirectories.FirstOrDefault(x => x.Path == "/");
			return root == null ? null : new Configuration(System.IO.Path.Combine(Environment.ExpandEnvironmentVariables(root.PhysicalPath), "web.config"));
		}
	}

	public class VirtualDirectory
	{
		public string Path { get; set; }
		public string PhysicalPath { get; set; }
	}

	public class Configuration
	{
		private readonly string _file;

		public Configuration(string file)
		{
			_file = file;
		}

		/// <summary>
		/// The section at the path ("appSettings", "system.web/pages"); empty when the file lacks
		/// it. A missing folder or file throws DirectoryNotFoundException or FileNotFoundException.
		/// </summary>
		public ConfigurationSection GetSection(string sectionPath)
		{
			XElement element = ServerManager.Load(_file).Root;
			foreach (string name in sectionPath.Split('/'))
				element = element?.Element(name);
			return new ConfigurationSection(element ?? new XElement(sectionPath));
		}
	}

	public class ConfigurationSection
	{
		private readonly XElement _element;

		internal ConfigurationSection(XElement element)
		{
			_element = element;
		}

		/// <summary>
		/// The section's entries: each add, less those a later remove or clear takes away.
		/// </summary>
		public List<ConfigurationElement> GetCollection()
		{
			var items = new List<ConfigurationElement>();
			foreach (XElement child in _element.Elements())
			{
				if (child.Name == "clear")
					items.Clear();
				else if (child.Name == "remove")
					items.RemoveAll(x => Equals(x.Attributes["key"].Value, (string)child.Attribute("key")));
				else if (child.Name == "add")
					items.Add(new ConfigurationElement(child));
			}
			return items;
		}
	}

	public class ConfigurationElement
	{
		public ConfigurationAttributeCollection Attributes { get; }

		internal ConfigurationElement(XElement element)
		{
			Attributes = new ConfigurationAttributeCollection(element);
		}
	}

	public class ConfigurationAttributeCollection
	{
		private readonly XElement _element;

		internal ConfigurationAttributeCollection(XElement element)
		{
			_element = element;
		}

		public ConfigurationAttribute this[string name] => new ConfigurationAttribute { Value = (string)_element.Attribute(name) };
	}

	public class ConfigurationAttribute
	{
		public object Value { get; set; }
	}
}
