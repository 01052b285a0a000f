/*
 * Serves the local account pages and their JSON twins: email verification, trial activation,
 * verification-code requests, registration by email or from a browser result, password linking,
 * and sign-in through an incoming authentication token. Most actions read the stored account with
 * AccountManager.GetAccountInfo, block on an AccountApi task, then either write JSON when
 * Request.IsAjaxRequest() is true or return a page from StaticController.GetFile along with a
 * token object for that page. After a verification, trial activation or token registration
 * succeeds, the code calls AccountApi.Ping, so later reads of the account see refreshed license
 * and function flags.
 */
using DevDash.Models;
using DevDash.PelleVik;
using Profiler.Models;
using Profiler.Models.Models;
using PrileRix.Core;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

namespace DevDash.Controllers
{
    public class AccountController : _ApiController
    {
        /// <summary>
        /// The catch-all segment lets the code contain slashes. The code is not checked here: Index
        /// only pre-fills it on the verification page.
        /// </summary>
        [HttpGet]
        [Route("account/verifyemail/{*token}")]
        public HttpResponseMessage VerifyEmail(string token)
        {
            return Index(token: token);
        }

        /// <summary>
        /// Order = 999 puts this route late in attribute-route matching. The GET Index route below
        /// uses the same value.
        /// </summary>
        [HttpPost]
        [Route("account", Order = 999)]
        public HttpResponseMessage PostVerify()
        {
            // This flag picks JSON or HTML for every return path below, including the error path.
            var isAjax = Request.IsAjaxRequest();

            var token = string.Empty;
            // If the form has no token field or a null value, the token stays empty. The validity
            // test below then fails without calling the API.
            var form = Request.ReadAsFormData();
            if (form.ContainsKey("token"))
                token = form["token"] ?? token;

            var info = AccountManager.GetAccountInfo();

            // The same token object goes to whichever page is finally rendered, so later steps
            // only adjust flags and the message on it.
            var tokens = new VerifyEmailTokens
            {
                email = info.Email,
                message = "Please enter a valid Verification Code",
                token = token
            };

            var functionType = info.GetFunctionType();
            // Verification is attempted only when the account still reports NeedEmailVerification.
            // Otherwise the post just renders the account page.
            var verify = functionType.Any(AvailableFunctionType.NeedEmailVerification);
            // This value is the eligibility before verifying. It is recomputed at the next step
            // once verification succeeds.
            tokens.trialAvailable = functionType.Any(AvailableFunctionType.PremiumTrialEligible);

            try
            {
                if (verify)
                {
                    // The && short-circuits, so a blank or whitespace code never reaches
                    // AccountApi.VerifyEmail. A false result and an empty code take the same
                    // failure path.
                    var valid = (!string.IsNullOrWhiteSpace(token)) && AccountApi.VerifyEmail(token).GetAwaiter().GetResult();
                    if (!valid)
                    {
                        // Ajax callers get a 401 with a JSON body that carries the prompt message.
                        if (isAjax)
                            return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                            {
                                Content = new StringContent($"{{\"success\":false,\"message\":\"{tokens.message}\"}}", Encoding.UTF8, "application/json"),
                                ReasonPhrase = "Invalid verification token"
                            };

                        // An empty submission re-shows the form without the error state. Only a
                        // code that was actually typed and rejected sets showError.
                        tokens.showError = !string.IsNullOrWhiteSpace(token);

                        return StaticController.GetFile("pages/account/verifyemail.html", tokens);
                    }

                    //refresh the data
                    AccountApi.Ping(DateTime.UtcNow).GetAwaiter().GetResult();

                    // The flags are re-read from the same info object after the ping, and
                    // trialAvailable is recomputed by masking PremiumTrialEligible.
                    functionType = info.GetFunctionType();
                    tokens.trialAvailable = (functionType & AvailableFunctionType.PremiumTrialEligible) ==
                                            AvailableFunctionType.PremiumTrialEligible;
                }

                // This point is reached both after a successful verification and when no
                // verification was needed. Ajax callers get the same success JSON either way.
                if (isAjax)
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content =
                            new StringContent("{\"success\":true,\"message\":\"Successfully verified email address.\"}", Encoding.UTF8, "application/json")
                    };

                return StaticController.GetFile("pages/account/index.html", tokens);
            }
            catch (Exception ex)
            {
                // Exceptions from either blocking API call land here. Ajax gets a 500 whose reason
                // phrase is the exception message. HTML falls back to the verification page with a
                // generic message and the request section hidden.
                Log.Error(ex);
                if (isAjax)
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        ReasonPhrase = ex.Message
                    };

                tokens.message = "An error occurred. Contact customer support if this continues";
                tokens.showError = true;
                tokens.showRequest = false;
                return StaticController.GetFile("pages/account/verifyemail.html", tokens);
            }
        }

        /// <summary>
        /// Example: authToken "abcdefghijk" (11 characters) is handed to the token handler, while a
        /// value of 10 or fewer characters is ignored. Otherwise the page depends only on the
        /// NeedEmailVerification flag.
        /// </summary>
        [HttpGet]
        [Route("account", Order = 999)]
        public HttpResponseMessage Index(string token = null, string authToken = null)
        {
            if (!string.IsNullOrWhiteSpace(authToken) && authToken.Length > 10)
            {
                return HandleIncomingAuthenticationToken(authToken);
            }

            var info = AccountManager.GetAccountInfo();
            var tokens = new VerifyEmailTokens
            {
                email = info.Email,
                message = "Please enter a valid Verification Code",
                token = token ?? string.Empty
            };

            var functionType = info.GetFunctionType();
            var verify = functionType.Any(AvailableFunctionType.NeedEmailVerification);
            tokens.trialAvailable = functionType.Any(AvailableFunctionType.PremiumTrialEligible);

            // An account still needing verification always lands on the code-entry page. This is
            // also where the VerifyEmail route ends up.
            if (verify)
                return StaticController.GetFile("pages/account/verifyemail.html", tokens);

            return StaticController.GetFile("pages/account/index.html", tokens);
        }


        /// <summary>
        /// activated starts true when the license is already PremiumTrial. A repeat request then
        /// skips the API and shows the success page with the current expiration.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("account/activatetrial")]
        public HttpResponseMessage ActivateTrial()
        {
            var error = "You are not eligible for trial on this device";
            var isAjax = Request.IsAjaxRequest();
            var info = AccountManager.GetAccountInfo();
            var activated = info.GetLicenseType() == LicenseType.PremiumTrial;

            try
            {
                if (info.GetLicenseType() != LicenseType.PremiumTrial)
                {
                    // The API is called only when the account is not already on the trial. On
                    // success the ping and the fresh GetAccountInfo make LicenseExpirationDate
                    // reflect the new trial.
                    activated = AccountApi.ActivateTrial().GetAwaiter().GetResult();
                    if (activated)
                    {
                        AccountApi.Ping().Wait();
                        info = AccountManager.GetAccountInfo();
                    }
                }

                if (activated)
                {
                    // The expiration is written in the round-trip "O" format, in both the JSON and
                    // the page token.
                    if (isAjax)
                        return new HttpResponseMessage(HttpStatusCode.OK)
                        {
                            Content = new StringContent($"{{\"success\":true,\"exprires\":\"{info.LicenseExpirationDate:O}\"}}", Encoding.UTF8, "application/json")
                        };

                    var tokens = new TrialActivatedTokens
                    {
                        expires = string.Format("{0:O}", info.LicenseExpirationDate)
                    };

                    return StaticController.GetFile("pages/account/trialActivated.html", tokens);
                }

                // Reaching here means no trial was activated. The default message stays unless the
                // flags show that only email verification is pending.
                var type = info.GetFunctionType();
                // This is an exact comparison, so the hint appears only when NeedEmailVerification is
                // the sole flag set.
                if (type == AvailableFunctionType.NeedEmailVerification)
                    error = "Please verify email address.";
            }
            catch (AggregateException ae)
            {
                // Failures raised through Wait() arrive wrapped. They are logged flattened, and
                // the error message keeps its current value.
                Log.Error(ae.Flatten());
            }
            catch (Exception ex)
            {
                // Any other exception replaces the message with a generic support prompt.
                Log.Error(ex);
                error = "An error occurred attempting to activate the trial. Contact customer support if this continues.";
            }

            // A failed activation still answers Ajax with 200, and the outcome is in the success
            // field.
            if (isAjax)
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent($"{{\"success\":false,\"message\":\"{error}\"}}", Encoding.UTF8, "application/json")
                };

            // The failure page is the account index with the trial error section enabled and the
            // chosen message.
            var tokes = new VerifyEmailTokens
            {
                email = info.Email,
                showTrialError = true,
                message = error
            };
            return StaticController.GetFile("pages/account/index.html", tokes);
        }

        /// <summary>
        /// Asks the API to email a new verification code, blocking until it completes. Both GET and
        /// POST are accepted.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("account/requestemailverification")]
        public HttpResponseMessage RequestVerifyEmail()
        {
            var isAjax = Request.IsAjaxRequest();
            var info = AccountManager.GetAccountInfo();


            AccountApi.RequestVerificationCode().GetAwaiter().GetResult();

            if (isAjax)
            {
                // Ajax callers are told through a toast pushed by DataManager and get an empty
                // 200. HTML callers get the verification page with the request confirmation shown.
                DataManager.SendToastMessage("Verification Code sent to your email.", ToastLevel.Info);
                return new HttpResponseMessage(HttpStatusCode.OK);
            }


            var tokes = new VerifyEmailTokens
            {
                email = info.Email,
                showRequest = true
            };
            return StaticController.GetFile("pages/account/verifyemail.html", tokes);
        }

        /// <summary>
        /// Receives the result of a registration carried out in the browser. On success it stores a
        /// new AccountData built from the reply, the local DeviceID from settings and the machine
        /// name. It then returns a summary computed from that stored data. On failure nothing is
        /// stored, and only the reply's message is returned.
        /// </summary>
        [HttpPost]
        [Route("account/registerresponse")]
        public RegistrationResponse RegisterResponse(DevDash.PelleVik.PrefixUserResponse data)
        {
            if (data.Success)
            {
                Log.Info("Saving registration info from the browser");

                var ai = new AccountData
                {
                    Email = data.Email,
                    Id = data.UserInfo.UserID,
                    DeviceLicense = data.UserInfo.DeviceLicenseMode,
                    UserLicense = data.UserInfo.UserLicenseMode,
                    DeviceId = SettingsManager.DashSettings.DeviceID,
                    MachineName = Environment.MachineName,
                };

                AccountManager.SetAccountInfo(ai);
                return new RegistrationResponse
                {
                    Success = true,
                    Message = data.Message,
                    Account = new AccountInfo
                    {
                        License = ai.GetLicenseType(),
                        FunctionType = ai.GetFunctionType(),
                        LicenseExpiration = ai.LicenseExpirationDate,
                        Email = ai.Email,
                        UpgradeLink = Uris.UpgradeLink
                    }
                };
            }

            Log.Info("Registration failed");
            return new RegistrationResponse
            {
                Success = false,
                Message = data.Message,
                Account = null
            };
        }

        /// <summary>
        /// The email is trimmed, and null becomes empty. hkey is optional and passed through. The
        /// third argument is false here but true in the token-handler path.
        /// </summary>
        [HttpPost]
        [Route("account/register/{email}/{hkey?}")]
        public RegistrationResponse RegisterEmail(string email, string hkey = null)
        {
            RegistrationResponse response;
            try
            {
                response = AccountApi.Register((email ?? string.Empty).Trim(), hkey, false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A failure becomes a response with TryInBrowser set, plus the entry assembly
                // version and this device's ID, so the caller still gets a well-formed
                // RegistrationResponse.
                Log.Error("#AccountController #RegisterEmail failed", ex);
                response = new RegistrationResponse
                {
                    Success = false,
                    TryInBrowser = true,
                    Version = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    DeviceID = SettingsManager.DashSettings.DeviceID,
                    Message = $"Error registering email: {ex.GetBaseException().Message}. If you are using a proxy server or having connection problems, please run \"register prefix.bat\" in the Program Files (x86)\\Stackify Prefix install folder."
                };
            }

            return response;
        }

        /// <summary>
        /// Links the account using the posted password. Any exception becomes a failed response
        /// with "Unable to validate password".
        /// </summary>
        [HttpPost]
        [Route("account/link")]
        public HttpResponseMessage RegisterStackify(Password password)
        {
            var isAjax = Request.IsAjaxRequest();

            RegistrationResponse response;
            try
            {
                response = AccountApi.RegisterStackify(password.pw).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                response = new RegistrationResponse { Success = false, Message = "Unable to validate password" };
            }

            // Ajax callers get the whole serialized RegistrationResponse, whether or not it
            // succeeded.
            if (isAjax)
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(response), Encoding.UTF8, "application/json")
                };


            // Account info is read only after the linking call, for the HTML outcomes below.
            var info = AccountManager.GetAccountInfo();
            var functionType = info.GetFunctionType();
            var trialAvailable = functionType.Any(AvailableFunctionType.PremiumTrialEligible);

            if (!response.Success)
            {
                var tokes = new VerifyEmailTokens
                {
                    email = info.Email,
                    message = response.Message,
                    trialAvailable = trialAvailable,
                    showError = true
                };

                return StaticController.GetFile("pages/account/index.html", tokes);
            }

            // After a successful link, a non-Premium license gets the Premium license page with
            // the display version, and a Premium one gets the connected page. The token handler
            // ends the same way.
            if (info.GetLicenseType() != LicenseType.Premium)
            {
                var tokens = new AboutTokens
                {
                    version = PrefixEventManager.GetDisplayVersion()
                };
                return StaticController.GetFile("pages/account/license.Premium.html", tokens);
            }

            return StaticController.GetFile("pages/account/connected.html", new VerifyEmailTokens
            {
                trialAvailable = trialAvailable
            });
        }

        /// <summary>
        /// Only this route can pass allowRegistrationSwap = true. Index always calls the handler
        /// with false.
        /// </summary>
        [HttpGet]
        [Route("account/validate")]
        public HttpResponseMessage ValidateAuthenticationToken(string token, bool allowRegistrationSwap = false)
        {
            return HandleIncomingAuthenticationToken(token, allowRegistrationSwap);
        }

        /// <summary>
        /// First validates the token against this device and the stored email. A null or
        /// unsuccessful response, or one with a blank token, falls to the failure page at the end.
        /// info.DeviceId must parse as a GUID, and that parsing happens outside the try.
        /// </summary>
        private HttpResponseMessage HandleIncomingAuthenticationToken(string token, bool allowRegistrationSwap = false)
        {
            TokenAuthResponse response;
            var info = AccountManager.GetAccountInfo();
            var request = new TokenAuthRequest
            {
                DeviceId = Guid.Parse(info.DeviceId),
                EmailAddress = info.Email,
                Token = token
            };

            try
            {
                response = AccountApi.ValidateAuthenticationToken(request).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error("#AccountController #ValidateAuthenticationToken failed", ex);
                response = TokenAuthResponse.CreateFailure();
            }
            
            if (response != null && response.Success && !string.IsNullOrWhiteSpace(response.Token))
            {
                // Examples: stored "a@x" and returned "A@X" registers, because the comparison
                // ignores case. Stored "a@x" and returned "b@x" registers only when the swap is
                // allowed; otherwise changed is true and the swap page is shown.
                var shouldCallRegister = (string.IsNullOrWhiteSpace(info.Email) ||
                                          info.Email.Equals(response.EmailAddress, StringComparison.OrdinalIgnoreCase))
                                         || allowRegistrationSwap;

                // This is true when settings have no DeviceID or hold a different one from the
                // account. In that case settings adopt the account's DeviceId.
                var online = SettingsManager.DashSettings.DeviceID == null ||
                             !SettingsManager.DashSettings.DeviceID.Equals(info.DeviceId, StringComparison.OrdinalIgnoreCase);

                var changed = !string.Equals(info.Email, response.EmailAddress, StringComparison.OrdinalIgnoreCase);

                if (shouldCallRegister)
                {
                    // The stored email is replaced by the validated one and persisted when it was
                    // empty or differed. Settings are refreshed if either the email or the
                    // DeviceID changed.
                    var updated = (string.IsNullOrWhiteSpace(info.Email) ||
                                !info.Email.Equals(response.EmailAddress, StringComparison.OrdinalIgnoreCase));
                    if (updated)
                    {
                        info.Email = response.EmailAddress;
                        AccountManager.SetAccountInfo(info);
                    }

                    if (online)
                    {
                        SettingsManager.DashSettings.DeviceID = info.DeviceId;
                    }

                    if (updated || online)
                    {
                        SettingsManager.RefreshSettings();
                    }

                    RegistrationResponse resp;
                    try
                    {
                        // Registration uses the email returned by token validation, not the one
                        // the user had stored.
                        resp = AccountApi.Register((response.EmailAddress ?? string.Empty).Trim(), null, true).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("#AccountController #ValidateAuthenticationToken #RegisterEmail failed", ex);
                        resp = new RegistrationResponse
                        {
                            Success = false,
                            TryInBrowser = true,
                            Version = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                            DeviceID = info.DeviceId,
                            Message = $"Error registering email: {ex.GetBaseException().Message}. If you are using a proxy server or having connection problems, please run \"register prefix.bat\" in the Program Files (x86)\\Stackify Prefix install folder."
                        };
                    }

                    if (!resp.Success)
                    {
                        return StaticController.GetFile("pages/account/index.html", new VerifyEmailTokens
                        {
                            message = "Oh no!  We were unable to register your email address.  Please try again or contact support.",
                            showError = true
                        });
                    }

                    // The second call sends info.Email, which by now matches the validated
                    // address, along with the token from the validation response.
                    var req = new TokenRegisterRequest
                    {
                        DeviceId = Guid.Parse(info.DeviceId),
                        EmailAddress = info.Email,
                        Token = response.Token
                    };

                    TokenRegisterResponse tokenResponse;
                    try
                    {
                        tokenResponse = AccountApi.RegisterStackifyViaAuthenticationToken(req).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("#AccountController #ValidateAuthenticationToken #RegisterStackify failed", ex);
                        tokenResponse = TokenRegisterResponse.CreateFailure();
                    }

                    // Only a success that carries an AuthToken value and a non-blank bearer token
                    // is stored. The auth token, bearer and user ID are persisted together, and
                    // anything else shows the registration-failed page.
                    if (tokenResponse.Success && tokenResponse.AuthToken.HasValue && !string.IsNullOrWhiteSpace(tokenResponse.BearerToken))
                    {
                        info.AuthToken = tokenResponse.AuthToken;
                        info.CurrentBearer = tokenResponse.BearerToken;
                        info.Id = tokenResponse.UserId;
                        AccountManager.SetAccountInfo(info);
                    }
                    else
                    {
                        return StaticController.GetFile("pages/account/index.html", new VerifyEmailTokens
                        {
                            message = "Oh no!  We were unable to register your account.  Please try again or contact support.",
                            showError = true
                        });
                    }

                    //refresh the data
                    AccountApi.Ping().Wait();
                }
                else if (changed)
                {
                    // The swap page receives both addresses and the validated token. Nothing is
                    // persisted on this path.
                    return StaticController.GetFile("pages/account/registration.swap.html", new RegistrationSwapTokens
                     {
                         currentEmail = info.Email,
                         stackifyEmail = response.EmailAddress,
                         token = response.Token
                     });
                }

                var trialAvailable = info.GetFunctionType().Any(AvailableFunctionType.PremiumTrialEligible);

                if (info.GetLicenseType() != LicenseType.Premium)
                {
                    var tokens = new AboutTokens
                    {
                        version = PrefixEventManager.GetDisplayVersion()
                    };
                    return StaticController.GetFile("pages/account/license.Premium.html", tokens);
                }

                return StaticController.GetFile("pages/account/connected.html", new VerifyEmailTokens
                {
                    trialAvailable = trialAvailable
                });
            }

            // Failed or unusable token validation ends here with an authentication error.
            return StaticController.GetFile("pages/account/index.html", new VerifyEmailTokens
            {
                message = "Oh no!  We couldn't authenticate your request.  Please try again or contact support.",
                showError = true
            });
        }
    }
}
