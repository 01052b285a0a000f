/*
 * Reads named settings as strings or as boolean, decimal and int values, with nullable variants,
 * an isRequired overload and an optional refresh flag.
 */
namespace Knock.Tools {
    public interface IConfig {
        string GetConfig(string settingName);
        string GetConfig(string settingName, bool isRequired);
        bool GetBoolean(string settingName, bool refresh = false);
        decimal GetDecimal(string settingName);
        int GetInt(string settingName);
        decimal? GetDecimalNullable(string settingName);
        int? GetIntNullable(string settingName);
    }
}
