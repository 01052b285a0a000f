/*
 * Wraps the account-related calls to a remote API and keeps the locally stored account in step
 * with the answers. Most methods load the stored account through AccountManager, post a request
 * through ApiClient and, on success, write changed fields back with AccountManager.SetAccountInfo.
 * SyncMessages and Ping return false or null at once when there is no account, email or device id.
 * Ping compares license fields and runs license transitions when they change, and RegisterStackify
 * calls Ping after saving its auth token. Failures are mostly logged and turned into false or
 * null, while registration and token calls throw plain exceptions carrying a message.
 */
using DevDash.Models;
using Newtonsoft.Json;
using Profiler.Models;
using Profiler.Models.Models;
using PrileRix.Core;
using StackifyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace DevDash.PelleVik
{
    public static class AccountApi
    {
        /// <summary>
        /// Fetches server messages and hands them on: the whole list goes to DataManager.Messages,
        /// a version message raises a notice over SignalR, and banner and popup links go to
        /// MarketingManager. Returns true when the call succeeded and false when the account checks
        /// fail or any exception is thrown.
        /// </summary>
        public static async Task<bool> SyncMessages()
        {
            var account = AccountManager.GetAccountInfo();

            if (account == null) return false;

            if (string.IsNullOrWhiteSpace(account.Email)) return false;

            if (account.DeviceId == Guid.Empty.ToString()) return false;

            try
            {
                var url = Uris.GetMessages;
                var messages =
                    await
                        ApiClient.PostAuthenticated<List<Message>>(url,
                            new {version = Assembly.GetEntryAssembly().GetName().Version.ToString(), UserId = account?.Id ?? Guid.Empty.ToString(), DeviceId = SettingsManager.DashSettings.DeviceID, Demo = account?.DemoMode ?? false}
                        ).ConfigureAwait(false);

                // An empty list still counts as success but leaves DataManager.Messages, banners
                // and popups as they were from the previous sync.
                if (messages.Count == 0) return true;

                DataManager.Messages = messages;
                // Only the presence of a version message matters here; none of its fields are
                // read.
                var message = messages.FirstOrDefault(x => x.Type == (short)MessageType.Version);
                if (message != null)
                {
                    // Both members are delegates; when no SignalR client is connected, the version
                    // notice is dropped for this sync.
                    if (PrefixEventManager.IsSignalRConnected.Invoke())
                    {
                        PrefixEventManager.SignalR_Client.Invoke(null).version(true, "https://downloads.example/upgrade");
                    }
                }
                
                // Only banner messages with a non-blank Link contribute, and SetBanners is skipped
                // when none qualify, so the current banners stay.
                var bannerUrl = messages.Where(i => i.Type == (short)MessageType.Banner && !string.IsNullOrWhiteSpace(i.Link)).Select(i => i.Link).ToList();
                if (bannerUrl.Count > 0)
                {
                    MarketingManager.SetBanners(bannerUrl);
                }

                var popupUrls = messages.Where(i => i.Type == (short)MessageType.PopUp && !string.IsNullOrWhiteSpace(i.Link)).Select(i => i.Link).ToList();
                if (popupUrls.Count > 0)
                {
                    MarketingManager.SetPopups(popupUrls);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Reports this device, its version and the optional UI-used time, then brings the stored
        /// license fields in line with the response. Returns the response, or null when the account
        /// checks fail or the call throws.
        /// </summary>
        public static async Task<PingResponse> Ping(DateTime? uiused = null)
        {
            var account = AccountManager.GetAccountInfo();

            if (account == null) return null;

            if (string.IsNullOrWhiteSpace(account.Email)) return null;

            if (account.DeviceId == Guid.Empty.ToString()) return null;

            try
            {
                var response = await
                ApiClient.PostAuthenticated<PingResponse>(Uris.DevicePing,
                    new PingRequest
                    {
                        Email = account.Email,
                        DeviceID = Guid.Parse(account.DeviceId),
                        Version = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                        UIUsed = uiused
                    }).ConfigureAwait(false);

                //compare license to see if we need to update the license mode and expiration

                account = AccountManager.GetAccountInfo();

                // The account is reloaded after the await so the comparison and any save use the
                // latest stored state; when all four fields match the response, nothing is
                // written.
                if (account.DeviceLicense == (short) response.DeviceLicenseMode &&
                    account.UserLicense == (short) response.UserLicenseMode &&
                    account.FunctionType == (int) response.FunctionType &&
                    account.LicenseExpirationDate == response.LicenseExpiration)
                {
                    return response;
                }

                //something has changed. so store those settings for later usage and also do the transition in the code
                var deviceLic = (LicenseType) (account.DeviceLicense ?? (short) LicenseType.Standard);
                // The old values are kept before being overwritten so ProcessLicenseTransitions
                // receives them; a missing license is read as Standard and a missing function type
                // as 0.
                var userLic = (LicenseType) (account.UserLicense ?? (short) LicenseType.Standard);
                var funType = (AvailableFunctionType) (account.FunctionType ?? 0);

                account.DeviceLicense = (short) response.DeviceLicenseMode;
                account.UserLicense = (short) response.UserLicenseMode;
                account.FunctionType = (int) response.FunctionType;

                // An expiration already in the past is stored as null instead of the past date.
                if (response.LicenseExpiration < DateTimeOffset.UtcNow)
                {
                    account.LicenseExpirationDate = null;
                }
                else
                {
                    account.LicenseExpirationDate = response.LicenseExpiration;
                }

                // The new values are saved before transitions run, so the stored account already
                // holds them while the old ones arrive as arguments.
                AccountManager.SetAccountInfo(account);
                AccountManager.ProcessLicenseTransitions(deviceLic, userLic, funType);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("#AccountApi #Ping failed", ex);
            }
            return null;
        }

        /// <summary>
        /// Registers the email and hkey for this device. When the stored account is in demo mode or
        /// already has this email, and force is false, it returns success built from stored data
        /// without calling the server; otherwise failures throw with the server's message or a
        /// fixed text.
        /// </summary>
        public static async Task<RegistrationResponse> Register(string email, string hkey, bool force = false)
        {
            var ret = AccountManager.GetAccountInfo();
            if (ret.DemoMode || (ret.Email?.Equals(email, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                if (!force)
                {
                    return new RegistrationResponse { Account = new AccountInfo {License = ret.GetLicenseType(), Email = ret.Email, FunctionType = ret.GetFunctionType(), LicenseExpiration = ret.LicenseExpirationDate, UpgradeLink = Uris.UpgradeLink }, Success = true, Message = string.Empty};
                }
            }
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            RegisterResponse data = null;
            // FixDeviceId runs before DeviceID is read; Guid.Parse then throws FormatException if
            // the setting is not a Guid, and that happens outside the try.
            SettingsManager.FixDeviceId();
            try
            {
                data =
                    await ApiClient.PostAuthenticated<RegisterResponse>(Uris.Register,
                        new RegisterRequest {
                                email = email,
                                deviceID = Guid.Parse(SettingsManager.DashSettings.DeviceID),
                                version = version,
                                hkey = hkey,
                                prefixport = SettingsManager.DashSettings.Port
                            }
                        ).ConfigureAwait(false);
            }
            catch (ApiClientException ex)
            {
                Log.Error("Register email failed", ex);
                // When PostAuthenticated throws, data is never assigned and stays null, so this
                // message is always the fixed text.
                throw new Exception(data?.Message ?? "Register email failed");
            }

            if (data == null || !data.Success)
            {
                Log.Debug("Register email failed");
                throw new Exception(data?.Message ?? "Register email failed");
            }
            Log.Info("Register email success");

            // A new AccountData is built and saved, so members not set here, such as AuthToken and
            // DemoMode, stay at their defaults in the saved object.
            var account = new AccountData
            {
                Email = email,
                Id = data.UserInfo.UserID.ToString(),
                DeviceLicense = (short) data.UserInfo.DeviceLicenseMode,
                UserLicense = (short) data.UserInfo.UserLicenseMode,
                DeviceId = SettingsManager.DashSettings.DeviceID,
                MachineName =  Environment.MachineName,
                FunctionType = (int) data.UserInfo.FunctionType,
                LicenseExpirationDate = data.UserInfo.LicenseExpiration
            };

            AccountManager.SetAccountInfo(account);

            return new RegistrationResponse
            {
                Success = true,
                Message = data.Message,
                Account = new AccountInfo
                {
                    License = account.GetLicenseType(),
                    FunctionType = account.GetFunctionType(),
                    LicenseExpiration = account.LicenseExpirationDate,
                    Email = account.Email,
                    UpgradeLink = Uris.UpgradeLink
                }
            };
        }

        /// <summary>
        /// Checks the stored email with the given password and saves the returned auth token. In
        /// demo mode it returns success without calling the server; errors from the call are logged
        /// and then reported by the throw below.
        /// </summary>
        public static async Task<RegistrationResponse> RegisterStackify(string password)
        {
            var account = AccountManager.GetAccountInfo();

            if (account.DemoMode)
            {
                return new RegistrationResponse
                {
                    Success = true,
                    Message = "Demo Account is connected",
                    Account = new AccountInfo
                    {
                        License = account.GetLicenseType(),
                        FunctionType = account.GetFunctionType(),
                        LicenseExpiration = account.LicenseExpirationDate,
                        Email = account.Email,
                        UpgradeLink = Uris.UpgradeLink
                    }
                };                
            }

            ValidateBelnoniaUserResponse data = null;
            try
            {
                data =
                    await
                        ApiClient.AuthenticateAccount<ValidateBelnoniaUserResponse>(Uris.LinkBelnonia,
                            new { email = account.Email, password = password }, account.Email, password).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // Both a null reply (an exception or no content) and Success false lead here.
            if (!(data?.Success ?? false))
            {
                throw new Exception(data?.Message ?? "Unable to validate Stackify User");
            }
            account.AuthToken = data.AuthToken;
            AccountManager.SetAccountInfo(account);

            // Ping reloads and saves its own copy of the account, so the AccountInfo returned
            // below is built from the object loaded before Ping and does not show license changes
            // Ping made.
            await Ping().ConfigureAwait(false);

            return new RegistrationResponse
            {
                Success = true,
                Message = data.Message,
                Account = new AccountInfo
                {
                    License = account.GetLicenseType(),
                    FunctionType = account.GetFunctionType(),
                    LicenseExpiration = account.LicenseExpirationDate,
                    Email = account.Email,
                    UpgradeLink = Uris.UpgradeLink
                }
            };
        }


        /// <summary>
        /// Sends the token for the stored email; any exception is logged and reported as false.
        /// </summary>
        public static async Task<bool> VerifyEmail(string token)
        {
            var account = AccountManager.GetAccountInfo();
            try
            {
                var data = await ApiClient.PostAuthenticated<EmailVerificationResponse>(Uris.ValidateEmail,
                        new EmailVerificationRequest {Email = account.Email, Token = token})
                    .ConfigureAwait(false);

                return data.Success;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Asks the server to send a verification code (SendToken true); unlike VerifyEmail,
        /// exceptions reach the caller.
        /// </summary>
        public static async Task<bool> RequestVerificationCode()
        {
            var account = AccountManager.GetAccountInfo();

            var data = await ApiClient.PostAuthenticated<EmailVerificationResponse>(Uris.RequestVerificationCode,
                    new EmailVerificationRequest { Email = account.Email, SendToken = true })
                .ConfigureAwait(false);

            return data.Success;
        }

        /// <summary>
        /// The trace key's string form is sent as both header and key, and its TraceId as the
        /// request id.
        /// </summary>
        public static async Task<SavedTrace> GetTableTrace(TraceKey traceKey)
        {
            if (traceKey == null) throw new ArgumentNullException(nameof(traceKey));
            var url = Uris.GetTableTrace;

            var request = new GetTableTraceRequest
            {
                requestDateUtc = DateTime.UtcNow,
                requestID = traceKey.TraceId,
                header = traceKey.ToString(),
                format = TraceFormat.SavedTrace,
                key = traceKey.ToString()
            };

            return await ApiClient.PostAuthenticated<SavedTrace>(url, request).ConfigureAwait(false);
        }

        /// <summary>
        /// The UrlStats object serves as the request body and the result. An empty result returns
        /// it with only AppName and UrlKey set and no TimeStamp; an exception returns null.
        /// </summary>
        public static async Task<UrlStats> GetUrlStats(string appName, string urlKey)
        {
            var stats = new UrlStats
            {
                AppName = appName,
                UrlKey = urlKey
            };
            try
            {
                var results =
                    await ApiClient.PostAuthenticated<List<UrlStat>>(Uris.UrlStats, stats).ConfigureAwait(false);
                if (results.Count == 0) return stats;
                stats.Stats = results;
                stats.TimeStamp = DateTimeOffset.UtcNow;
                return stats;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Activates a trial and stores the returned user and device licenses. Only PremiumTrial
        /// also stores the trial expiration; the other known modes need nothing more and an unknown
        /// mode throws. Returns true only for PremiumTrial, even when Success is false.
        /// </summary>
        public static async Task<bool> ActivateTrial()
        {

            var license = await ApiClient.PostAuthenticated<ActivateTrialResponse>(Uris.ActivateTrial, new ActivateTrialRequest()).ConfigureAwait(false);

            if (license.Success)
            {
                AccountManager.SetLicense(license.UserLicenseMode);
                AccountManager.SetDeviceLicense(license.DeviceLicenseMode);
                // Read after SetLicense and SetDeviceLicense, so it reflects what those calls
                // leave in the store before the expiration is added.
                var info = AccountManager.GetAccountInfo();
                switch (license.DeviceLicenseMode)
                {
                    case LicenseType.Demo:
                        break;
                    case LicenseType.Standard:
                        break;
                    case LicenseType.Premium:
                        break;
                    case LicenseType.PremiumTrial:
                        info.LicenseExpirationDate = license.TrialExpirationDate;
                        AccountManager.SetAccountInfo(info);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return license.DeviceLicenseMode == LicenseType.PremiumTrial;
        }

        /// <summary>
        /// Only ApiClientException is logged and replaced by a generic exception; other exception
        /// types pass through unchanged.
        /// </summary>
        public static async Task<TokenAuthResponse> ValidateAuthenticationToken(TokenAuthRequest request)
        {
            try
            {
                return await ApiClient.PostAuthenticated<TokenAuthResponse>(Uris.ValidateAuthToken, request).ConfigureAwait(false);
            }
            catch (ApiClientException ex)
            {
                Log.Error("Token Authentication failed", ex);
                throw new Exception("Token Authentication failed");
            }
        }

        /// <summary>
        /// Like ValidateAuthenticationToken, only ApiClientException is logged and rethrown as a
        /// generic exception with a fixed message.
        /// </summary>
        public static async Task<TokenRegisterResponse> RegisterStackifyViaAuthenticationToken(
            TokenRegisterRequest request)
        {
            try
            {
                return await ApiClient.PostAuthenticated<TokenRegisterResponse>(Uris.RegisterBelnoniaViaAuthToken,
                    request).ConfigureAwait(false);
            }
            catch (ApiClientException ex)
            {
                Log.Error("Register Stackify via Token Authentication failed", ex);
                throw new Exception("Register Stackify via Token Authentication failed");
            }
        }
    }
}
