using CLRProfiler;
using Profiler.Models;
using System.Linq;

// This file just contains the model classes used to fill out handlebars templates
// From http://stackoverflow.com/questions/58743/do-properties-fields-or-methods-come-first-in-a-c-sharp-class
// "Methods should come last as they generally represent the behaviors of the type. Typically you want the state first and then the behaviors."

namespace DevDash.Models
{
	/// <summary>
	/// Shared tokens that all templates always provide to the handlebars compiler will derive from this type.
	/// </summary>
	abstract class TokenBase
	{
		// install minified files for production mode
		// install unminified files for debug (dev) mode
		public string minify { get; set; } = (Configs.GetSetting("Resources.Minified") ?? "true").ToBoolean() ? ".min" : "";
	}

	/// <summary>
	/// Defaults let a template render even when some fields are never set.
	/// </summary>
	class VerifyEmailTokens : TokenBase {
        public string token { get; set; } = string.Empty;
        public string email { get; set; }
		public string message { get; set; }
		public bool showError { get; set; }
        public bool showRequest { get; set; }
        public bool trialAvailable { get; set; }
        public bool showTrialError { get; set; }
        public string upgradeLink { get; set; } = Uris.UpgradeLink;

    }

    class TemplateTokens : TokenBase
    {
        public string opsRoot { get; set; } = Uris.OpsRoot;
    }

	class AboutTokens : TokenBase
	{
		public string version { get; set; }
		public string title { get; set; }
	}

	class DashboardTokens : TokenBase
	{
	}

	class TrialActivatedTokens : TokenBase
	{
		public string expires { get; set; }
		public string upgradeLink { get; set; } = Uris.UpgradeLink;
	}

	class CustomConfigTokens : TokenBase
	{
	}

	class UnauthorizedTokens : TokenBase
	{
	}

	class TraceTokens : TokenBase
	{
		/// <summary>
		/// Passed to the template as an int, not as the enum.
		/// </summary>
		public int licenseType { get; set; }
        public string pageTitle { get; set; }
		public string title { get; set; }
		public string subtitle { get; set; }
		public string modelPath { get; set; }
		public string id { get; set; }
	}

	class RegistrationSwapTokens : TokenBase
	{
		public string token { get; set; }
		public string currentEmail { get; set; }
		public string stackifyEmail { get; set; }
	}


}
