/*
 * Builds sample template data. Each token model is created with its defaults, converted with
 * ToTokenDictionary, serialized to indented JSON and keyed by its class name. That map is then
 * serialized again under a single "tokens" key.
 */
using DevDash.Models;
using Newtonsoft.Json;
using Profiler.Models;
using System.Collections.Generic;
using System.Linq;

namespace DevDash.Models
{
    internal static class MockTokens
    {
        public static Dictionary<string, string> AllTokens()
        {
            var all = new object[]
                    {
                        new VerifyEmailTokens(),
                        new AboutTokens(),
                        new DashboardTokens(),
                        new TrialActivatedTokens(),
                        new CustomConfigTokens(),
                        new UnauthorizedTokens(),
                        new TraceTokens(),
                        new RegistrationSwapTokens(),
                        new TemplateTokens()
                       }.ToDictionary(i => i.GetType().Name, i => JsonConvert.SerializeObject(i.ToTokenDictionary(), Formatting.Indented));
            // The values are already JSON strings, so the outer JSON holds them as escaped strings
            // rather than nested objects.
            return new Dictionary<string, string> { { "tokens", JsonConvert.SerializeObject(all) } };
        }

    }
}
