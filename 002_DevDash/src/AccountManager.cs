/*
 * Keeps this machine's account record in memory and in an encrypted Account/Data entry of
 * stackify.ini. GetAccountInfo serves the cached record or loads it from the file, saving a fresh
 * default when the entry is empty or was written on another machine. Writers change the record
 * from GetAccountInfo and hand it to SetAccountInfo, which saves it, refreshes settings and pushes
 * the license state to the SignalR client. ProcessExceptionCode turns authorization failure codes
 * into license downgrades and warning toasts, and demonstration mode caps licenses on load and
 * blocks saving.
 */
using System;
using System.IO;
using CLRProfiler;
using Encryption = Knock.Tools.Encryption;
using DevDash.Models;
using DevDash.PelleVik;
using Newtonsoft.Json;
using Profiler.Models;
using PrileRix.Core;

namespace DevDash
{
  public static class AccountManager
  {
    /// <summary>
    /// Null until the first load, and set back to null when decryption or parsing fails, so the
    /// next read tries the file again.
    /// </summary>
    private static AccountData _accountSettings;

    public static AccountData GetAccountInfo()
    {
      // The cached instance itself is returned, so callers that modify it change the in-memory
      // record even when SetAccountInfo declines to save.
      return GetCachedAccountInfo() ?? GetSavedAccountInfo();
    }

    private static string DemoEmail()
    {
      return Configs.GetSetting("Prefix.DemoEmail") ?? "prefixdemo@demo.example";
    }

    private static Guid DemoToken()
    {
      Guid token;
      return Guid.TryParse(Configs.GetSetting("Prefix.DemoToken")??"", out token) ? token : Guid.Empty;
    }

    /// <summary>
    /// A missing setting counts as false; only the text true, in any letter case, turns the mode
    /// on.
    /// </summary>
    public static bool IsDemonstrationMode => (Configs.GetSetting("DemonstrationMode") ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// In demonstration mode, non-Premium licenses are forced to Standard and the function type to
    /// Dev; outside it nothing changes.
    /// </summary>
    private static void SetDemoModeSettings(AccountData accountData)
    {
      if (IsDemonstrationMode)
      {
        if (accountData != null)
        {
          accountData.DemoMode = true;
          if (accountData.UserLicense != (short)LicenseType.Premium)
          {
            accountData.DeviceLicense = (short)LicenseType.Standard;
            accountData.UserLicense = (short)LicenseType.Standard;
          }
          accountData.FunctionType = (int) AvailableFunctionType.Dev;
        }
      }
    }

    public static string GetBearer()
    {
      return GetAccountInfo().CurrentBearer;
    }

    private static AccountData GetCachedAccountInfo()
    {
      return _accountSettings;
    }

    public static AccountData GetDefaultAccountInfo()
    {
      return new AccountData { DeviceId = SettingsManager.DashSettings.DeviceID, DemoMode = false, MachineName = Environment.MachineName };
    }

    public static AccountData GetSavedAccountInfo()
    {
      // The relative path resolves against the current directory; when the file is missing,
      // RefreshSettings gets one chance to produce it before loading aborts.
      if (!File.Exists("stackify.ini"))
      {
        SettingsManager.RefreshSettings();
        if (!File.Exists("stackify.ini"))
          throw new Exception("Failed to create stackify.ini, cannot continue");
      }
      IniParser ini = new IniParser("stackify.ini");
      AccountData account = null;
      string data = ini.GetSetting("Account", "Data");
      // An empty entry means there is no record yet: a default with the current device id and
      // machine name gets the demo caps, is encrypted with the settings key and IV, and is written
      // back.
      if (string.IsNullOrEmpty(data))
      {
        account = GetDefaultAccountInfo();
        SetDemoModeSettings(account);
        var enc = Encryption.Encrypt(JsonConvert.SerializeObject(account), SettingsManager.EncKey, SettingsManager.EncIV);
        ini.AddSetting("Account", "Data", enc);
        ini.SaveSettings();
      }
      else
      {
        try
        {
          string json = Encryption.Decrypt(data, SettingsManager.EncKey, SettingsManager.EncIV);
          account = JsonConvert.DeserializeObject<AccountData>(json);
          // The record is bound to the machine that wrote it; an empty or different machine name,
          // compared ignoring case, replaces it with a default, so stored licenses and bearer are
          // not carried over.
          if (string.IsNullOrEmpty(account.MachineName) || !account.MachineName.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase))
          {
            //probably cloning AMI?  use the default token
            account = GetDefaultAccountInfo();
            SetDemoModeSettings(account);
            var enc = Encryption.Encrypt(JsonConvert.SerializeObject(account), SettingsManager.EncKey, SettingsManager.EncIV);
            ini.AddSetting("Account", "Data", enc);
            ini.SaveSettings();
          }
          else
          {
            // The demo caps apply only in memory here; the stored entry keeps its original
            // licenses.
            SetDemoModeSettings(account);
          }
        }
        catch (Exception ex)
        {
          // The error is logged and swallowed, leaving account null, so null is cached and
          // returned.
          Log.Error("#GetSavedAccountInfo #AccountData retrieval failed", ex);
        }
      }

      _accountSettings = account;
      return account;
    }

    public static void SetAccountInfo(AccountData data)
    {
      // In demonstration mode nothing is written, cached, refreshed or sent.
      if (IsDemonstrationMode)
        return;
      IniParser ini = new IniParser("stackify.ini");
      string enc = Encryption.Encrypt(JsonConvert.SerializeObject(data), SettingsManager.EncKey, SettingsManager.EncIV);
      ini.AddSetting("Account", "Data", enc);
      ini.SaveSettings();

      _accountSettings = data;
      // Saving and caching come first, so the record is already updated when settings refresh and
      // the client is told.
      SettingsManager.RefreshSettings();
      PrefixEventManager.SignalR_Client.Invoke(null)
        .isRegistered(
          new AccountInfo
          {
            License = data.GetLicenseType(),
            FunctionType = data.GetFunctionType(),
            LicenseExpiration = data.LicenseExpirationDate,
            Email = data.Email,
            UpgradeLink = Uris.UpgradeLink
          });
    }

    public static void SetLicense(LicenseType license)
    {
      var data = GetAccountInfo();
      data.UserLicense = (short)license;
      data.DeviceLicense = (short)license;
      SetAccountInfo(data);
      // SetAccountInfo has already sent the AccountInfo object; this sends the four-argument form,
      // which carries no expiration date.
      PrefixEventManager.SignalR_Client.Invoke(null)
        .isRegistered(
          data.GetLicenseType(),
          data.GetFunctionType(),
          data.Email,
          Uris.UpgradeLink);
    }

    public static void SetDeviceLicense(LicenseType license)
    {
      var data = GetAccountInfo();
      data.DeviceLicense = (short)license;
      SetAccountInfo(data);
      PrefixEventManager.SignalR_Client.Invoke(null)
        .isRegistered(
          new AccountInfo
          {
            License = data.GetLicenseType(),
            FunctionType = data.GetFunctionType(),
            LicenseExpiration = data.LicenseExpirationDate,
            Email = data.Email,
            UpgradeLink = Uris.UpgradeLink
          });
    }

    public static void SetBearer(string token)
    {
      var data = GetAccountInfo();
      data.CurrentBearer = token;

      SetAccountInfo(data);
    }

    public static void ProcessLicenseTransitions(LicenseType lastDeviceLicense, LicenseType lastUserLicense, AvailableFunctionType lastFunctionType)
    {
      var data = GetAccountInfo();
    }

    public static void ProcessExceptionCode(LicenseTypeException ex)
    {
      // The license is read once before the switch; codes or license types not listed below leave
      // the account unchanged.
      var licenseType = GetAccountInfo().GetLicenseType();
      switch (ex.Code)
      {
        // Example: a PremiumTrial account receiving PaymentRequired has both user and device
        // license set to Degraded and sees the trial toast, while a Standard account is left as it
        // is.
        case AuthorizationCodes.PaymentRequired:
          //if we've been failing to authorize and they have a premium or trial, downgrade to degraded
          // ReSharper disable once SwitchStatementMissingSomeCases
          switch (licenseType)
          {
            case LicenseType.Premium:
              SetLicense(LicenseType.Degraded);
              DataManager.SendToastMessage("Your Premium license has expired, please upgrade", ToastLevel.Warning);
              break;
            case LicenseType.PremiumTrial:
              SetLicense(LicenseType.Degraded);
              DataManager.SendToastMessage("Your Trial has lapsed, please upgrade", ToastLevel.Warning);
              break;
          }
          break;
        case AuthorizationCodes.TokenExpired:
        // Only Premium drops to Degraded on token or credential failures; trials keep their
        // license.
        case AuthorizationCodes.InvalidCredentials:
          // ReSharper disable once SwitchStatementMissingSomeCases
          switch (licenseType)
          {
            case LicenseType.Premium:
              SetLicense(LicenseType.Degraded);
              DataManager.SendToastMessage("You have been logged out, please log in.", ToastLevel.Warning);
              break;
          }
          break;
        // Only this device's license is downgraded; the user license keeps its value.
        case AuthorizationCodes.TooManyActivations:
          // ReSharper disable once SwitchStatementMissingSomeCases
          switch (licenseType)
          {
            case LicenseType.Premium:
              SetDeviceLicense(LicenseType.Degraded);
              DataManager.SendToastMessage(
                "You have exceeded your activation limit.  Please contact support to enable premium features.", ToastLevel.Warning);
              break;
          }
          break;
      }
      
    }
  }
}
