/*
 * Signs in to the cloud climate service, keeps its refresh token saved, and turns the rooms and
 * air monitors it reports into paired devices. The constructor declares the configuration and
 * registers an apply handler; on the link step that handler builds a login key from the client id,
 * secret and entered token, and starts a background link when the key differs from the last linked
 * one. A single api client in _api, guarded by _lock, is created lazily by getApi and detached by
 * Dispose. _apiGeneration is bumped when that client is created, signed out or handed a newly
 * entered token, which changes the key and forces a relink. The client calls back here to save
 * rotated tokens, clear rejected ones, add devices and count logins in progress.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Netatmo.Platform
{
    /// <summary>
    /// Platform class for Netatmo device that implements CPLLCSDKPlatform
    /// </summary>
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// The one long-lived api client, swapped under _lock; null until getApi runs and again
        /// after Dispose.
        /// </summary>
        private SOLNOTECNetatmo _api;
        /// <summary>
        /// Volatile because linkApi reads it without taking _lock.
        /// </summary>
        private volatile bool _disposing = false;
        /// <summary>
        /// apiBegin calls not yet matched by apiEnd; apiAdd only signals onEnd itself while this is
        /// zero.
        /// </summary>
        private int _loginsInProgress = 0;
        /// <summary>
        /// Forms the tail of the login key, so any increment makes the next link key differ from
        /// linkedKey and triggers a relink even when the client id is unchanged.
        /// </summary>
        private int _apiGeneration = 0;
        private readonly object _lock = new object();
        /// <summary>
        /// Default address, replaced in the constructor by the NetatmoApiUrl parameter.
        /// </summary>
        private string _apiUrl = "https://api.netatmo.com";
        private static SOLNOTECBaseDevice _common = new SOLNOTECBaseDevice { Name = "SOLNOTEC Netatmo Weather Station", URL = "https://dev.netatmo.com/apidocumentation" };

        /// <summary>
        /// Constructor
        /// </summary>
        public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources)
            : base(args, resources, _common, "Platform", "SOLNOTEC.SDK.Netatmo")
        {
            try
            {
                // Configuration items must be declared before anything reads them, so this runs
                // first.
                initializePlatform();
                FillIns env = new FillIns(System.Reflection.Assembly.GetExecutingAssembly(), "SOLNOTEC.SDK.Netatmo");
                _apiUrl = env.getParameter("NetatmoApiUrl", "https://api.netatmo.com");
                // Registers the two-argument overload below, so each later configuration apply
                // runs the link-step check.
                useApply(initializePlatform);
            }
            catch (Exception e)
            {
                // Construction errors are reported rather than thrown, so the driver object is
                // still created.
                onException("Platform()", e);
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Platform.Dispose()");
            SOLNOTECNetatmo api;
            // Sets _disposing and detaches _api in one locked step, so loginKey, which checks
            // _disposing under the same lock, can no longer create a new client through getApi.
            lock (_lock)
            {
                _disposing = true;
                api = _api;
                _api = null;
            }
            // The detached client is disposed outside the lock.
            if (api != null)
            {
                api.Dispose();
            }
            base.Dispose();
        }

        /// <summary>
        /// Change debug callback (Crestron specific debug)
        /// </summary>
        protected override void handleDebug()
        {
            onConsole?.Invoke("Platform.handleDebug()");
            base.handleDebug();
            // Hands the new console callback to the current client, if there is one.
            _api?.setConsole(onConsole);
        }

        /// <summary>
        /// Establish the platform attributes and properties
        /// </summary>
        private void initializePlatform()
        {
            onConsole?.Invoke("Platform.initializePlatform()");
            beginPlatform(true);
            // account settings
            Config.addString("ApiClientId", "API Client ID", "For https://dev.netatmo.com", string.Empty, false, false);
            Config.addString("ApiClientSecret", "API Client Secret", "Client Secret for same", string.Empty, false, false);
            // The token entered by the user; the saved RefreshToken below holds the one the client
            // rotates.
            Config.addString("SavedRefreshToken", "Access Token", "Netatmo OAuth2 refresh access code", string.Empty, false, false);
            // ...misc...
            Config.addPollingSeconds(SOLNOTECNetatmo.cDefault, SOLNOTECNetatmo.cMinimum, 3600, "How often to request temperature and humidity data");
            Config.addTempScale(true);
            // ...native sensors...
            Config.addNativeSensors();
            // ...error relays...
            Config.errorsOn("Device not responding", "SavedRefreshToken");
            // saved
            Config.addSaved("RefreshToken", string.Empty);
            // LoginKey remembers the client id and entered token last applied, so the same entered
            // token is not re-applied on every apply.
            Config.addSaved("LoginKey", string.Empty);
            endPlatform();
        }

        /// <summary>
        /// Apply configuration action - mainly for a link step
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        private void initializePlatform(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            onConsole?.Invoke($"Platform.initializePlatform({action}, '{stepId}')");
            // Acts only on the link step, and only when no option has been flagged invalid.
            if (isLinkStep(action, stepId) && InvalidOptions.Count == 0)
            {
                string key = loginKey();
                // The polling interval is part of the link key, so changing it also relinks.
                int pollingSeconds = Config.getPollingSeconds();
                // Example: polling 300 and key "abc|4" give link key "300|abc|4".
                string linkKey = $"{pollingSeconds}|{key}";
                // An empty key means login or configuration failed; a key equal to linkedKey means
                // nothing changed, so no relink.
                if (key != string.Empty && linkKey != linkedKey)
                {
                    linkInBackground(linkKey, () => linkApi(pollingSeconds));
                }
            }
        }

        /// <summary>
        /// Check login and generate a key based upon client id, client secret, and fresh token if specified
        /// </summary>
        /// <returns>unique key</returns>
        private string loginKey()
        {
            onConsole?.Invoke("Platform.loginKey()");
            // Null settings are treated as empty, and surrounding spaces are trimmed.
            string clientId = (Config.getString("ApiClientId") ?? string.Empty).Trim();
            string clientSecret = (Config.getString("ApiClientSecret") ?? string.Empty).Trim();
            string freshToken = (Config.getString("SavedRefreshToken") ?? string.Empty).Trim();
            // When both are missing, ApiClientId is the one reported.
            if (clientId == string.Empty || clientSecret == string.Empty)
            {
                apiSignOut();
                invalidOption(clientId == string.Empty ? "ApiClientId" : "ApiClientSecret", "missing!");
                return string.Empty;
            }
            // A throwaway client used only to test the credentials; the shared _api is untouched,
            // and the finally block disposes it even if checkLogin throws.
            SOLNOTECNetatmo api = new SOLNOTECNetatmo { apiUrl = _apiUrl, onException = onException };
            api.setConsole(onConsole);
            bool? loggedIn;
            try
            {
                loggedIn = api.checkLogin(clientId, clientSecret);
            }
            finally
            {
                api.Dispose();
            }
            // Only an explicit false rejects; a null result falls through and login continues.
            if (loggedIn == false)
            {
                apiSignOut();
                invalidOption("ApiClientId", "login(ClientId, ClientSecret) failed");
                return string.Empty;
            }
            string usedKey = $"{clientId}|{freshToken}";
            // Example: stored LoginKey "id1|tokA" and tokA entered again gives false, so the
            // client keeps its rotated token; entering tokB gives true.
            bool useNewToken = (freshToken != string.Empty) && (usedKey != storedKey("LoginKey"));
            if (useNewToken)
            {
                // The current client is signed out before it receives the new token.
                _api?.SignOut();
            }
            lock (_lock)
            {
                // Stops here after Dispose, so getApi cannot recreate a client.
                if (_disposing)
                {
                    return string.Empty;
                }
                SOLNOTECNetatmo sharedApi = getApi();
                sharedApi.clientId = clientId;
                sharedApi.clientSecret = clientSecret;
                if (useNewToken)
                {
                    // Records the token as used, saves it as the current refresh token and bumps
                    // the generation so the link key changes.
                    storeKey("LoginKey", usedKey);
                    apiRefreshToken(freshToken);
                    sharedApi.refreshToken = freshToken;
                    _apiGeneration++;
                }
                else if (sharedApi.refreshToken == string.Empty)
                {
                    sharedApi.refreshToken = savedToken();
                }
            }
            // Without any saved token a link cannot succeed, so the key is withheld.
            if (savedToken() == string.Empty)
            {
                invalidOption("SavedRefreshToken", "required token not available");
                return string.Empty;
            }
            lock (_lock)
            {
                // Example: client id "id1" at generation 7 gives "id1|7"; the token itself is not
                // part of the key.
                return $"{clientId}|{_apiGeneration}";
            }
        }

        /// <summary>
        /// Get current api or create one
        /// </summary>
        /// <returns></returns>
        private SOLNOTECNetatmo getApi()
        {
            // The only call shown is inside lock (_lock), which guards the check-then-create
            // below.
            onConsole?.Invoke("Platform.getApi()");
            if (_api != null)
            {
                return _api;
            }
            // Declared before it is assigned so the onInvalidToken lambda captures this variable
            // and clears this same instance.
            SOLNOTECNetatmo api = null;
            api = new SOLNOTECNetatmo
            {
                apiUrl = _apiUrl,
                readEnergy = true,
                readHomeCoaches = true,
                refreshToken = savedToken(),
                onException = onException,
                onError = onError,
                onInvalidToken = () => apiInvalidToken(api),
                onRefreshToken = apiRefreshToken,
                onAdd = apiAdd,
                onUpdate = onUpdate,
                onBegin = apiBegin,
                onEnd = apiEnd,
            };
            api.setConsole(onConsole);
            _api = api;
            // Creating a client counts as a new generation.
            ++_apiGeneration;
            return api;
        }

        /// <summary>
        /// Invalidate system api login information
        /// </summary>
        private void apiSignOut()
        {
            onConsole?.Invoke("Platform.apiSignOut()");
            SOLNOTECNetatmo api;
            lock (_lock)
            {
                // The bump makes the next link key differ, so signing in again relinks.
                ++_apiGeneration;
                api = _api;
            }
            // SignOut runs outside the lock.
            api?.SignOut();
        }

        /// <summary>
        /// API linking delegate
        /// </summary>
        /// <param name="pollingSeconds"></param>
        private void linkApi(int pollingSeconds)
        {
            onConsole?.Invoke($"Platform.linkApi({pollingSeconds})");
            try
            {
                // _api is read once into a local so a concurrent Dispose cannot null it between
                // the check and the calls.
                SOLNOTECNetatmo api = _api;
                if (api == null || _disposing == true)
                {
                    return;
                }
                // The interval is set before Link so the first poll uses it.
                api.pollingSeconds = pollingSeconds;
                // The token may have been cleared by apiInvalidToken; it is refilled from the
                // saved value.
                if (api.refreshToken == string.Empty)
                {
                    api.refreshToken = savedToken();
                }
                api.Link();
            }
            catch (Exception e)
            {
                // Errors are reported, not thrown, because this runs as a background link.
                onException("Platform.linkApi()", e);
            }
        }

        /// <summary>
        /// Count a login in progress.
        /// </summary>
        private void apiBegin()
        {
            onConsole?.Invoke("Platform.apiBegin()");
            lock (_lock)
            {
                _loginsInProgress++;
            }
        }

        /// <summary>
        /// Check logins-in-progress and possibly end the platform link to devices.
        /// </summary>
        private void apiEnd()
        {
            onConsole?.Invoke("Platform.apiEnd()");
            lock (_lock)
            {
                // The floor at zero keeps an unmatched end from making the count negative.
                if (_loginsInProgress > 0)
                {
                    _loginsInProgress--;
                }
                // Only the last login to finish ends the link.
                if (_loginsInProgress == 0)
                {
                    onEnd();
                }
            }
        }

        /// <summary>
        /// Invalid token callback for the api
        /// </summary>
        /// <param name="api"></param>
        private void apiInvalidToken(SOLNOTECNetatmo api)
        {
            onConsole?.Invoke("Platform.apiInvalidToken()");
            // Clears the token on the client that rejected it and stores an empty token in place
            // of the saved one.
            api.refreshToken = string.Empty;
            apiRefreshToken(string.Empty);
        }

        /// <summary>
        /// Refresh (new) token callback for the api
        /// </summary>
        /// <param name="token"></param>
        private void apiRefreshToken(string token)
        {
            onConsole?.Invoke("Platform.apiRefreshToken()");
            try
            {
                // Called by the client whenever it receives a new token; storage errors are
                // reported, not passed back to the client.
                Config.storeSavedLater("RefreshToken", token, ConfigurationController);
            }
            catch (Exception e)
            {
                onException("Platform.apiRefreshToken()", e);
            }
        }

        /// <summary>
        /// Get saved token, if any.
        /// </summary>
        /// <returns>empty string or saved token value</returns>
        private string savedToken()
        {
            onConsole?.Invoke("Platform.savedToken()");
            // Reads the newest saved value, which can include one queued by storeSavedLater.
            return Config.getSavedNewest("RefreshToken");
        }

        /// <summary>
        /// Get local stored key string by key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns>key value or empty string</returns>
        private string storedKey(string key)
        {
            onConsole?.Invoke($"Platform.storedKey({key})");
            // A null saved value comes back as an empty string.
            return Config.getSaved(key, string.Empty) ?? string.Empty;
        }

        /// <summary>
        /// Store key/value locally.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private void storeKey(string key, string value)
        {
            onConsole?.Invoke($"Platform.storeKey({key})");
            try
            {
                // A null value is stored as an empty string; storage errors are reported, not
                // thrown.
                Config.storeSaved(key, value ?? string.Empty, ConfigurationController);
            }
            catch (Exception e)
            {
                onException($"Platform.storeKey({key})", e);
            }
        }

        /// <summary>
        /// Device addition callback
        /// </summary>
        /// <param name="device"></param>
        private void apiAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Platform.apiAdd('{device.ID}', '{device.Name}')");
            try
            {
                lock (_lock)
                {
                    // Devices for which filterPairedDevice returns true are skipped.
                    if (filterPairedDevice(device))
                    {
                        return;
                    }
                    // the device to pair, by kind
                    CPLLCSDKPlatformExtension PairedDevice;
                    // Rooms are paired as climate controls and air monitors as sensors; any other
                    // kind is ignored.
                    if (device is NetatmoRoom)
                    {
                        PairedDevice = new CPLLCSDKPairedHVAC(this, (CPLLCHVACDevice)device, testing);
                    }
                    else if (device is NetatmoHomeCoach)
                    {
                        PairedDevice = new CPLLCSDKPairedSensor(this, (SOLNOTECSensorDevice)device, testing);
                    }
                    else
                    {
                        return;
                    }
                    establishPairedDevice(PairedDevice, device, PairedDevice.UxCategory);
                    // While a login is still running, apiEnd signals onEnd instead.
                    if (_loginsInProgress == 0)
                    {
                        onEnd();
                    }
                }
            }
            catch (Exception e)
            {
                onException("Platform.apiAdd()", e);
            }
        }
    }
}
