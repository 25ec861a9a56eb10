/*
 * Keeps a cloud weather and heating account polled and its devices mirrored for a control panel.
 * Link builds the API client and a write queue, runs a first poll on the caller's thread, then
 * starts a scheduler whose timeout callback re-enters the same poll cycle. Each cycle reads
 * stations, home coaches and heated rooms according to the mode flags, sending every request
 * through apiGet, which holds a lock, renews the access token through ensureAccessToken and
 * refreshAccess, and sorts failures into NetatmoCall outcomes. Devices are created or updated in a
 * locked shared list, with onAdd or onUpdate fired only for new devices or visible changes. Failed
 * reads drive offline state, device availability, one-time announcements and scheduler failure
 * reports, while thermostat writes run on the queue worker through queueRequest and sendCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    //================================================================
    // Polling discipline for NETATMO:
    //
    //   A refresh token mints BOTH an access token AND a brand new
    //   refresh token. The new refresh token is adopted at once and
    //   handed out through onRefreshToken. Default polling is 5 minutes
    //   (cDefault).
    //
    //   A still current access token is reused, so a token call happens
    //   only when it runs out, plus a single retry on an expired token.
    //
    // Modes:
    //
    //   Weather  — stations and home coaches.
    //
    //   Heating  — homes + rooms via homesdata + homestatus. homesdata
    //              is cached for cHomesEvery seconds, then homestatus
    //              per home.
    //================================================================

    public class SOLNOTECNetatmo : SOLNOTECBaseActions
    {
        // Defaults
        public const string cApi = "https://api.netatmo.com/";
        /// <summary>
        /// Also the shortest lifetime an access token is given in refreshAccess, so a tiny
        /// expires_in cannot force a token call before every request.
        /// </summary>
        public const int cMinimum = 60;       // polling floor
        public const int cDefault = 300;      // default poll interval, in seconds
        /// <summary>Seconds a room keeps the state a write showed before cloud data may replace it.</summary>
        public const int cHoldSeconds = 60;
        /// <summary>
        /// Timeout handed to the long-lived API and token clients; checkLogin links its own
        /// throwaway client with 8 instead.
        /// </summary>
        public const int cTimeout = 20;
        /// <summary>
        /// readHeating refetches homesdata only when the cached list is null or older than this
        /// many seconds; in between, it calls only homestatus.
        /// </summary>
        public const int cHomesEvery = 3600;   // topology refresh cadence: once per hour

        // Mode scopes
        public const string cScopeStation = "read_station";
        public const string cScopeCoach = "read_homecoach";
        /// <summary>
        /// These scope strings only appear in the missing-scope announcement; no request in this
        /// class sends them.
        /// </summary>
        public const string cScopeEnergy = "read_thermostat write_thermostat";

        // Connections and workers
        private SOLNOTECHttp? apiHttp;
        /// <summary>
        /// Used only for oauth2/token and never given a bearer header; refreshAccess rebuilds it
        /// whenever apiUrl differs from apiUrlLinked.
        /// </summary>
        private SOLNOTECHttp? tokenHttp;
        /// <summary>
        /// Single-use scheduler: Link disposes and replaces it on every relink, SignOut and Dispose
        /// null it, and Refresh does nothing while it is null.
        /// </summary>
        private SOLNOTECPolling? poller;
        /// <summary>
        /// Null before Link and after Dispose; queueRequest then drops the write with only a
        /// console line.
        /// </summary>
        private PCQueue<Action>? writeQueue;

        // Driver state
        private JArray? _homes;
        /// <summary>
        /// Volatile because Dispose sets it from another thread; Link, refreshAccess, apiGet and
        /// pollCycle check it so new work stops after Dispose.
        /// </summary>
        private volatile bool disposing;
        /// <summary>
        /// Latch that lets endSignedOutSession announce only once; a successful cycle or SignOut
        /// clears it, and apiGet reads it to report signedOut instead of noAnswer.
        /// </summary>
        private bool signedOutReported;
        /// <summary>
        /// Keeps the revoked-token message to one announcement until a refresh succeeds or SignOut
        /// runs.
        /// </summary>
        private bool invalidGrantAnnounced;
        /// <summary>
        /// Bumped by SignOut; pollCycle compares a snapshot taken at its start so a cycle that
        /// overlapped a sign-out still leaves the devices unavailable.
        /// </summary>
        private volatile int signOutTag;
        /// <summary>
        /// Consecutive failed cycles, counted by invalidTransport and reset by a successful cycle
        /// or SignOut.
        /// </summary>
        private int pollFailures;

        /// <summary>
        /// Invoked from refreshAccess with each newly adopted refresh token, on whichever thread
        /// made the call that needed a token.
        /// </summary>
        public Action<string>? onRefreshToken;

        /// <summary>
        /// Guards _devices, scopeAnnounced and reportedKinds, which the poll thread writes and
        /// panel or queue threads read.
        /// </summary>
        private readonly object syncDevices = new object();
        /// <summary>
        /// Serializes Link bodies so two relinks cannot interleave client and scheduler
        /// replacement.
        /// </summary>
        private readonly object syncLinkUnlink = new object();
        /// <summary>
        /// Serializes apiGet calls from polling and the write queue with SignOut and Dispose, so
        /// the token and clients are never swapped under a call in progress.
        /// </summary>
        private readonly object syncHttp = new object();
        /// <summary>
        /// Grows only through readDevice; entries are never removed one by one, and Dispose clears
        /// the whole list.
        /// </summary>
        private readonly List<INetatmoDevice> _devices = new List<INetatmoDevice>();
        /// <summary>
        /// Endpoints whose missing scope has already been announced; Link clears it so each relink
        /// may announce again.
        /// </summary>
        private readonly HashSet<string> scopeAnnounced = new HashSet<string>();
        /// <summary>
        /// Type names of device kinds whose endpoint answered in the current cycle; cleared at the
        /// start of each cycle and consulted by wasReported.
        /// </summary>
        private readonly HashSet<string> reportedKinds = new HashSet<string>();
        private string apiUrlLinked = string.Empty;
        /// <summary>
        /// Empty means no usable token; an expiry error, endSignedOutSession and SignOut all empty
        /// it to force a refresh or stop calls.
        /// </summary>
        private string accessToken = string.Empty;
        /// <summary>
        /// Set two minutes short of the server lifetime, with a floor of cMinimum seconds.
        /// </summary>
        private DateTime accessTokenExpiresAt = DateTime.MinValue;
        /// <summary>
        /// While in the future, apiGet returns limited without touching the network.
        /// </summary>
        private DateTime retryHoldUntil = DateTime.MinValue;
        /// <summary>
        /// Time of the last homesdata fetch, which fills the _homes cache; MinValue, set by Link,
        /// makes the age check pass so the next cycle refetches.
        /// </summary>
        private DateTime homesFetchedAt = DateTime.MinValue;
        /// <summary>
        /// Lets only one poll cycle run at a time, whether it was started by Link or by the
        /// scheduler.
        /// </summary>
        private readonly object syncPoll = new object();

        // Properties
        public string clientId { get; set; } = string.Empty;
        public string clientSecret { get; set; } = string.Empty;
        /// <summary>
        /// Replaced by refreshAccess when the server rotates it and emptied by SignOut; when empty,
        /// Link announces a sign-in is needed and pollCycle returns false.
        /// </summary>
        public string refreshToken { get; set; } = string.Empty;
        /// <summary>
        /// refreshAccess relinks the token client when this changes; the API client takes the value
        /// current when Link first builds it.
        /// </summary>
        public string apiUrl { get; set; } = cApi;

        // Mode flags
        public bool readStations { get; set; }
        public bool readHomeCoaches { get; set; }
        /// <summary>
        /// pollCycle reads only the enabled kinds; with all three false, a cycle returns false
        /// without touching state or reporting a failure.
        /// </summary>
        public bool readEnergy { get; set; }

        // Thread-safe snapshot of current devices (polling-worker writes,
        // panel reads).
        public List<INetatmoDevice> devices
        {
            // Copies the list under the lock so callers can iterate without holding it; adding to
            // or removing from the copy does not change the driver's list.
            get { lock (syncDevices) return _devices.ToList(); }
        }

        public override string ToString() => $"NETATMO {devices.Count} device(s)";

        //================================================================
        public SOLNOTECNetatmo()
        {
            // Starts at five minutes; the scheduler is given this value by Link and enforces
            // cMinimum as a floor.
            pollingSeconds = cDefault;
        }

        //================================================================
        // Re-assign the console delegate onto the driver and all children.
        //================================================================
        public void setConsole(Action<string> console)
        {
            // Clients, the queue and the scheduler created later take onConsole when built, so
            // this only reaches objects that already exist.
            onConsole = console;

            lock (syncDevices)
            {
                foreach (var d in _devices)
                    d.asBase.onConsole = console;
            }

            // Each field is read once into a local so a concurrent SignOut or Dispose nulling it
            // cannot cause a null dereference between check and use.
            var api = apiHttp;
            if (api != null)
                api.onConsole = console;

            var token = tokenHttp;
            if (token != null)
                token.onConsole = console;

            var queue = writeQueue;
            if (queue != null)
                queue.onConsole = console;

            var scheduler = poller;
            if (scheduler != null)
                scheduler.onConsole = console;
        }

        //================================================================
        // Check login (temporary until polling cycle is called and it sets if login works or not)
        //================================================================
        public bool? checkLogin(string clientId, string clientSecret)
        {
            // Tri-state probe: true when the token endpoint returns an access token, false on
            // invalid_grant or HTTP 401, null when nothing usable came back. It sends the stored
            // refreshToken with the given credentials on a throwaway 8-second client and stores
            // none of the returned tokens.
            onConsole?.Invoke("SOLNOTECNetatmo > checkLogin | Checking login with clientId: " + clientId);
            try
            {
                using var http = new SOLNOTECHttp(false, true);
                http.onConsole = onConsole;
                http.onException = onException;
                http.Link(apiUrl, 8);

                var response = http.postString("oauth2/token", SOLNOTECHttp.form(
                    "grant_type", "refresh_token",
                    "refresh_token", refreshToken,
                    "client_id", clientId ?? string.Empty,
                    "client_secret", clientSecret ?? string.Empty))
                    ?? string.Empty;

                // No answer at all means the credentials cannot be judged, hence null rather than
                // false.
                if (!http.Answered)
                    return null;

                if (response.Contains("invalid_grant"))
                    return false;

                if (response.Contains("access_token"))
                    return true;

                // Any other failure, for example a 500 without an access_token in the body, stays
                // undecided.
                return http.Status == 401 ? false : null;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECNetatmo > checkLogin | ERROR checking login", e);
            }
            return null;
        }

        //================================================================
        // Refresh the access token. Each response mints a new access token
        // AND a new refresh token; the new refresh token is adopted and
        // handed out through onRefreshToken.
        //================================================================
        private bool? refreshAccess()
        {
            // Returns true with a new token stored, false when the token is missing, revoked or the
            // server refused for a reason other than Later, and null on no answer, disposal or
            // exception.
            onConsole?.Invoke("SOLNOTECNetatmo > refreshAccess");

            // ensureAccessToken turns this false into endSignedOutSession, so an empty refresh
            // token ends the session without a network call.
            if (string.IsNullOrEmpty(refreshToken))
                return false;

            // Compared again before adopting a rotated token, so a token the host set or SignOut
            // cleared during the request is not overwritten.
            var presentedRefreshToken = refreshToken; // refresh-token change detection

            try
            {
                if (disposing)
                    return null;

                // The token POST needs no bearer authentication, so one long-lived
                // instance is kept; recreated only on an apiUrl change
                if (tokenHttp == null || apiUrlLinked != apiUrl)
                {
                    tokenHttp?.Dispose();
                    var upstream = new SOLNOTECHttp(false, true);

                    upstream.onConsole = onConsole;
                    upstream.onException = onException;
                    upstream.Link(apiUrl, cTimeout);

                    tokenHttp = upstream;
                    apiUrlLinked = apiUrl;
                }

                var response = tokenHttp.postString("oauth2/token", SOLNOTECHttp.form(
                    "grant_type", "refresh_token",
                    "refresh_token", presentedRefreshToken,
                    "client_id", clientId ?? string.Empty,
                    "client_secret", clientSecret ?? string.Empty))
                    ?? string.Empty;

                // A request that never got an answer is transient; ensureAccessToken reports it
                // through invalidTransport.
                if (!tokenHttp.Answered)
                    return null;

                if (!tokenHttp.Succeeded)
                {
                    onConsole?.Invoke($"SOLNOTECNetatmo > refreshAccess | HTTP {tokenHttp.Status} | response: {response}");

                    // A refused refresh token: invalid_grant in the body or HTTP 401
                    if (response.Contains("invalid_grant") || tokenHttp.Status == 401)
                    {
                        // A revoked grant returns false, so ensureAccessToken ends the session,
                        // while this message appears once until a refresh succeeds.
                        if (!invalidGrantAnnounced)
                            onError?.Invoke($"NETATMO returned status = {tokenHttp.Status}. The refresh token has been revoked. Paste a fresh XPL-SDK-NETATMOC-... token and Link.");

                        invalidGrantAnnounced = true;
                        return false;
                    }

                    // Only a Later outcome stays transient; any other refusal returns false, which
                    // ends the session.
                    return tokenHttp.Outcome != HttpOutcome.Later ? false : null;
                }

                // A body that is not valid JSON throws here and lands in the catch, giving null.
                var json    = JObject.Parse(response);
                var access  = NetatmoJson.text(json["access_token"]);

                if (access == string.Empty)
                    return false;

                // A missing expires_in falls back to 10800 seconds.
                var expires = (int)(NetatmoJson.number(json["expires_in"]) ?? 10800);

                accessToken = access;
                // Worked numbers: expires_in 10800 gives 10680 seconds of use; expires_in 100
                // gives -20, raised to the 60-second floor.
                accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(cMinimum, expires - 120)); // 2 min pre-refresh buffer

                // Adopt the fresh refresh token so the next refresh uses the new one.
                var minted = NetatmoJson.text(json["refresh_token"]);
                // Adopted only when the server sent a different token and the stored one is still
                // the one presented.
                if (minted != string.Empty && minted != refreshToken && refreshToken == presentedRefreshToken)
                {
                    refreshToken = minted;
                    onRefreshToken?.Invoke(minted);
                }

                // Before Link builds apiHttp this does nothing, and Link adds the bearer itself
                // from accessToken.
                apiHttp?.AddBearerAuthentication(accessToken);
                invalidGrantAnnounced = false;
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECNetatmo > refreshAccess", e);
            }

            return null;
        }

        //================================================================
        // Make sure there is a usable access token before any call. A still
        // current token is reused for its remaining life, so a token call
        // happens only once it has run out.
        //================================================================
        private bool ensureAccessToken()
        {
            onConsole?.Invoke("SOLNOTECNetatmo > ensureAccessToken");
            // Reuses a token until its buffered expiry, so most polls make no token call.
            if (accessToken != string.Empty && DateTime.UtcNow < accessTokenExpiresAt)
                return true;

            var refreshed = refreshAccess();
            if (refreshed is not true)
            {
                // false means the sign-in itself is gone and ends the session; null only counts as
                // a failed transport, keeping the refresh token for the next try.
                if (refreshed == false)
                    endSignedOutSession("NETATMO sign-in could not be renewed.");
                else if (refreshed is null)
                    invalidTransport($"NETATMO could not refresh the sign-in: {(tokenHttp != null && tokenHttp.Answered ? tokenHttp.Status.ToString() : "no answer")}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets token, online state and availability on every call, but raises onError and
        /// onInvalidToken only the first time until the latch is cleared.
        /// </summary>
        private void endSignedOutSession(string message)
        {
            onConsole?.Invoke($"SOLNOTECNetatmo > endSignedOutSession | {message}");
            accessToken = string.Empty;
            isOnline = false;
            poller?.Failed();
            setDevicesAvailability(false);

            if (signedOutReported)
                return;

            signedOutReported = true;
            onError?.Invoke(message);
            onInvalidToken?.Invoke();
        }

        /// <summary>
        /// Sends a GET when form is null and a POST otherwise, returning the parsed JSON on
        /// success. On failure it returns null and explains why through outcome, with code carrying
        /// the server's error message.
        /// </summary>
        private JObject? apiGet(string resource, string? form, out NetatmoCall outcome, out string code)
        {
            onConsole?.Invoke($"SOLNOTECNetatmo > apiGet | {resource} | form={form}");

            code = string.Empty;
            outcome = NetatmoCall.refused; // never answered / aborted

            // The token refresh happens inside this lock, so polling and queued writes never
            // refresh concurrently.
            lock (syncHttp)
            {
                // Trace: the first try gets "Access token expired", the token is emptied and the
                // loop continues; the second try refreshes it through ensureAccessToken and
                // resends; a second expiry returns refused.
                for (int attempt = 0; attempt < 2; attempt++) // exactly one 401 retry, at most one token refresh
                {
                    if (disposing || apiHttp == null)
                        return apiOut(NetatmoCall.noAnswer, out outcome);

                    if (retryHoldActive())
                        return apiOut(NetatmoCall.limited, out outcome);

                    // An empty token with the latch set means endSignedOutSession ran, now or
                    // earlier, so callers see signedOut instead of a transient failure.
                    if (!ensureAccessToken())
                        return apiOut(accessToken == string.Empty && signedOutReported ? NetatmoCall.signedOut : NetatmoCall.noAnswer, out outcome);

                    var rawText = form == null ? apiHttp.getString(resource) : apiHttp.postString(resource, form);
                    if (!apiHttp.Answered)
                        return apiOut(NetatmoCall.noAnswer, out outcome);

                    JObject? parsed = null;
                    // Unparseable bodies leave parsed null; on success that becomes failed, and on
                    // error the code and message stay empty.
                    try { parsed = JObject.Parse(rawText ?? string.Empty); } catch { }

                    if (apiHttp.Succeeded)
                    {
                        if (parsed == null)
                            return apiOut(NetatmoCall.failed, out outcome);

                        outcome = NetatmoCall.ok;
                        return parsed;
                    }

                    var err  = NetatmoJson.obj(parsed?["error"]);
                    var type = NetatmoJson.text(err?["code"]);
                    code = NetatmoJson.text(err?["message"]);

                    onConsole?.Invoke($"SOLNOTECNetatmo > apiGet | {resource} | HTTP {apiHttp.Status} {type}: {code}");

                    // Rate limited: hold every call for at least 15 minutes
                    if (type == "Too many requests" || apiHttp.Status == 429)
                    {
                        // Worked numbers: with pollingSeconds 300, calls pause for 900 seconds and
                        // the message says 15 minutes; with 1800, they pause for 1800 seconds and
                        // it says 30.
                        var hold = Math.Max(900, pollingSeconds);
                        retryHoldUntil = DateTime.UtcNow.AddSeconds(hold);
                        onError?.Invoke($"NETATMO refusing calls for {hold / 60} minute(s) (rate-limit hold)");

                        return apiOut(NetatmoCall.limited, out outcome);
                    }

                    // Returned without clearing the token, so a scope error never triggers a
                    // refresh or retry.
                    if (type == "Invalid authorization specification")
                        return apiOut(NetatmoCall.scope, out outcome); // a scope problem, never a token problem

                    // An expiry is decided by the code (not the HTTP status):
                    // renew the access token and retry once
                    if (type == "Invalid access token" || type == "Access token expired"
                        || ((type == string.Empty) && apiHttp.Outcome == HttpOutcome.Refused))
                    {
                        accessToken = string.Empty;
                        // Only the first attempt retries; the emptied token makes
                        // ensureAccessToken refresh on the second pass.
                        if (attempt == 0)
                            continue;

                        return apiOut(NetatmoCall.refused, out outcome);
                    }

                    // Other errors are failed unless the client classed the outcome as Later.
                    return apiOut(apiHttp.Outcome == HttpOutcome.Later ? NetatmoCall.noAnswer : NetatmoCall.failed, out outcome);
                }

                return apiOut(NetatmoCall.refused, out outcome);
            }
        }

        // Local helper: record the outcome and return null.
        private JObject? apiOut(NetatmoCall value, out NetatmoCall outcome)
        {
            // Sets the out parameter and returns null, so each failure exit is a single return
            // statement.
            onConsole?.Invoke($"SOLNOTECNetatmo > apiOut | {value}");
            outcome = value;
            return null;
        }

        private bool retryHoldActive()
        {
            onConsole?.Invoke($"SOLNOTECNetatmo > retryHoldActive | retryHold = {retryHoldUntil}");
            return DateTime.UtcNow < retryHoldUntil;
        }

        //================================================================
        // Announce a missing scope once per endpoint until the next Link.
        //================================================================
        private void scopeMissing(string endpoint, string scopeName)
        {
            // HashSet.Add returns false for an endpoint already recorded, which keeps each
            // endpoint to one announcement until Link clears the set.
            onConsole?.Invoke($"SOLNOTECNetatmo > scopeMissing | {endpoint}");

            lock (syncDevices)
            {
                if (!scopeAnnounced.Add(endpoint))
                    return;
            }

            onError?.Invoke($"NETATMO {endpoint} returned a scope error - the '{scopeName}' scope was not granted to the token the panel holds. In Netatmo Weather, after enabling the scope, the app consent/platform authorization must be updated before cached tokens can include it. Redo the magic connect link and paste a fresh token.");
        }

        //================================================================
        // Link: build the clients and the write queue, run a first poll
        // when a refresh token is present, then start the polling scheduler.
        //================================================================
        public bool Link()
        {
            // Returns whether the first poll refreshed data; the scheduler is started even when no
            // refresh token is present, and isLinked is set only when one is.
            onConsole?.Invoke("SOLNOTECNetatmo > Link");
            if (disposing)
                return false;

            // Link / SignOut / Dispose mutate shared driver state, so the
            // whole body is serialized
            lock (syncLinkUnlink)
            {
                onBegin?.Invoke();

                var started = false;

                try
                {
                    poller?.Dispose(); // scheduler is single-use - replace it on a relink
                    poller = null;

                    // An existing API client is kept across relinks; after SignOut it is null and
                    // is rebuilt here, with the current token attached if one exists.
                    if (apiHttp == null)
                    {
                        var api = new SOLNOTECHttp(false, true);

                        api.onConsole   = onConsole;
                        api.onException = onException;
                        api.Link(apiUrl, cTimeout);

                        if (accessToken != string.Empty)
                            api.AddBearerAuthentication(accessToken);

                        apiHttp = api;
                    }

                    if (writeQueue == null)
                    {
                        var queue = new PCQueue<Action>("SOLNOTECNetatmoTimeoutWorker", ThreadPriority.Normal, 100);
                        queue.onConsole = onConsole;
                        queue.onException = onException;
                        // Each queued item is a closure built by queueRequest, run on the queue's
                        // worker.
                        queue.onDequeued = action => action();
                        writeQueue = queue;
                    }

                    lock (syncDevices)
                        scopeAnnounced.Clear();

                    // Forces the next readHeating to refetch homesdata whatever its cache age.
                    homesFetchedAt = DateTime.MinValue;

                    if (string.IsNullOrEmpty(refreshToken))
                    {
                        onError?.Invoke("NETATMO is not signed in.");
                        onInvalidToken?.Invoke();
                    }
                    else
                    {
                        // First poll primes the access token
                        try { started = polling(); }
                        catch (Exception e) { onException?.Invoke("NETATMO unable to starting polling", e); }

                        isLinked = true;
                    }

                    // The polling cycle then runs on the scheduler's own worker thread
                    var scheduler = new SOLNOTECPolling();
                    scheduler.onConsole = onConsole;
                    scheduler.onException = onException;
                    scheduler.onTimedout = pollTimedout;
                    scheduler.minimum = cMinimum;
                    // Upper bound in seconds handed to the scheduler alongside its failure
                    // reports.
                    scheduler.backoffMaximum = 1800;
                    poller = scheduler;
                    scheduler.Start(pollingSeconds);

                    // Dispose may have run while this body was starting the scheduler and missed
                    // it, so the new scheduler is disposed here.
                    if (disposing)
                    {
                        scheduler.Dispose();
                        poller = null;
                    }
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECNetatmo > Link", e);
                }

                // Runs even after an exception because the catch above swallows it, so onBegin and
                // onEnd always pair.
                onEnd?.Invoke();
                return started;
            }
        }

        private bool polling()
        {
            onConsole?.Invoke("SOLNOTECNetatmo > polling");
            // Both Link and the scheduler come through here, so only one pollCycle runs at a time.
            lock (syncPoll)
                return pollCycle();
        }

        //================================================================
        // The entire polling cycle, run by polling() one at a time.
        // Returns true only when the cycle actually refreshed data.
        //================================================================
        private bool pollCycle()
        {
            // Returns true only when at least one endpoint delivered data; an aborted or empty
            // cycle returns false.
            onConsole?.Invoke("SOLNOTECNetatmo > pollCycle");

            if (disposing || string.IsNullOrEmpty(refreshToken))
                return false;

            // Snapshot compared at the end to detect a SignOut during this cycle.
            var signOutTagAtStart = signOutTag;

            var startedRead  = false;
            var gotAnyRead   = false;
            var seen = new HashSet<string>();

            // Cleared each cycle so only kinds answered this time can mark their devices missing.
            lock (syncDevices)
                reportedKinds.Clear();

            //-------------------------------------------------
            // Weather: stations
            //-------------------------------------------------
            if (readStations)
            {
                startedRead = true;
                var root = apiGet("api/getstationsdata", null, out var outcome, out var code);
                // True only for signedOut or refused, which ends the cycle at once without
                // counting a transport failure.
                if (scopeCall(root, outcome, code, "api/getstationsdata", cScopeStation))
                    return false;

                // A null root with other outcomes (scope, limited, noAnswer, failed) skips this
                // kind and the remaining reads continue.
                if (root != null)
                {
                    gotAnyRead = true;
                    lock (syncDevices) reportedKinds.Add(nameof(NetatmoStation));

                    // A body without a devices array yields no entries, yet the kind still counts
                    // as reported, so every cached station is then marked unavailable below.
                    foreach (var entry in (NetatmoJson.obj(root["body"])?["devices"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        readDevice(NetatmoJson.text(entry["_id"]), seen, id => new NetatmoStation(id), station => station.apply(entry));
                }
            }

            //-------------------------------------------------
            // Weather: healthy indoor coaches
            //-------------------------------------------------
            if (readHomeCoaches)
            {
                startedRead = true;
                var root = apiGet("api/gethomecoachsdata", null, out var outcome, out var code);
                if (scopeCall(root, outcome, code, "api/gethomecoachsdata", cScopeCoach))
                    return false;

                if (root != null)
                {
                    gotAnyRead = true;
                    lock (syncDevices) reportedKinds.Add(nameof(NetatmoHomeCoach));

                    foreach (var entry in (NetatmoJson.obj(root["body"])?["devices"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        readDevice(NetatmoJson.text(entry["_id"]), seen, id => new NetatmoHomeCoach(id), coach => coach.apply(entry));
                }
            }

            //-------------------------------------------------
            // Heating set
            //-------------------------------------------------
            if (readEnergy)
            {
                startedRead = true;

                var energy = readHeating(seen);
                // A heating read that answered only partly returns null and is not counted, though
                // stations or coaches may still make the cycle succeed.
                if (energy == false) // false: token death / refused call - abort the cycle
                    return false;

                if (energy == true)
                    gotAnyRead = true;
            }

            // Returns quietly so an unconfigured driver is not counted as failing.
            if (!startedRead) // no modes configured yet — nothing to poll
                return false;

            if (!gotAnyRead)
            {
                // Every read failed - keep previous cached state
                invalidTransport("SOLNOTECNetatmo poll: no device data received this cycle");
                return false;
            }

            // Successful poll - clear the failure counter and the signed-out latch
            isOnline = true;
            pollFailures = 0;
            signedOutReported = false;
            poller?.Succeeded();

            // A device missing from the response (HomeCoach unplugged, station offline) leaves
            // its cached properties frozen at the last real read. Flip those out
            foreach (var device in devices.Where(d => !seen.Contains(d.ID) && wasReported(d) && d.asBase.isAvailable))
            {
                device.asBase.isAvailable = false;
                onUpdate?.Invoke(device.asBase);
            }

            // A SignOut during the cycle may have been undone by the availability flips above, so
            // devices are marked unavailable again.
            if (signOutTagAtStart != signOutTag)
                setDevicesAvailability(false);

            return true;
        }

        /// <summary>
        /// Matches by runtime type name, so a device counts as reported only if its class name
        /// equals the nameof value added in pollCycle or readHeating.
        /// </summary>
        private bool wasReported(INetatmoDevice device)
        {
            onConsole?.Invoke("SOLNOTECNetatmo > wasReported | device: " + device.ID);

            lock (syncDevices)
                return reportedKinds.Contains(device.GetType().Name);
        }

        // Classify a failed read; true aborts the polling cycle
        private bool scopeCall(JObject? root, NetatmoCall outcome, string code, string endpoint, string scopeName)
        {
            // Returns true only for outcomes that must end the whole cycle; a scope error is
            // announced and the cycle continues.
            onConsole?.Invoke($"SOLNOTECNetatmo > scopeCall | endpoint = {endpoint} | outcome = {outcome}");

            if (root != null)
                return false;

            if (outcome == NetatmoCall.signedOut)
                return true;

            if (outcome == NetatmoCall.refused)
            {
                // The refresh token is likely bad or expired; ask for a new one via magic connection
                endSignedOutSession($"{endpoint} refused the call - the panel's current token is likely dead, paste a fresh one and Link; {code}");
                return true;
            }

            if (outcome == NetatmoCall.scope)
                scopeMissing(endpoint, scopeName);

            return false;
        }

        private void readDevice<T>(string id, HashSet<string> seen, Func<string, T> create, Action<T> apply) where T : class, INetatmoDevice
        {
            onConsole?.Invoke($"SOLNOTECNetatmo > readDevice | device: {typeof(T).Name} | id: {id}");

            // Entries without an id are ignored and never added to seen.
            if (id == string.Empty)
                return;

            // Recorded as seen before apply runs, so a device whose apply throws still counts as
            // present this cycle.
            seen.Add(id);

            T device;
            var added = false;

            lock (syncDevices)
            {
                // Lookup by ID with a cast to T; creation and insertion happen under the same lock
                // so two threads cannot add the same id.
                device = _devices.FirstOrDefault(d => d.ID == id) as T;

                if (device == null)
                {
                    device = create(id);

                    device.asBase.onConsole   = onConsole;
                    device.asBase.onException = onException;
                    // Handlers and owner are set before the device enters the list, so other
                    // threads never see it half wired.
                    device.owner              = this;
                    _devices.Add(device);
                    added = true;
                }
            }

            // Compare before/after with ToString() (asBase state string), then fire
            // onUpdate only on a visible change
            try
            {
                // apply runs outside the lock, and the before and after strings decide whether
                // anything visible changed.
                var before = device.ToString();
                apply(device);

                // A new device fires onAdd only, never onUpdate in the same pass.
                if (added)
                    onAdd?.Invoke(device.asBase);
                else if (device.ToString() != before)
                    onUpdate?.Invoke(device.asBase);
            }
            catch (Exception e)
            {
                onException?.Invoke($"SOLNOTECNetatmo > readDevice | device: {id}", e);
            }
        }

        /// <summary>
        /// Returns false when the cycle must abort, null when homesdata or any homestatus went
        /// unanswered, and true when all answered.
        /// </summary>
        private bool? readHeating(HashSet<string> seen)
        {
            onConsole?.Invoke("SOLNOTECNetatmo > readHeating");

            if (_homes == null || (DateTime.UtcNow - homesFetchedAt > TimeSpan.FromSeconds(cHomesEvery)))
            {
                var home = apiGet("api/homesdata", null, out var outcome, out var code);
                if (scopeCall(home, outcome, code, "api/homesdata", cScopeEnergy))
                    return false;

                // homesdata unanswered: nothing is known about rooms, so no rooms are read and the
                // cache is left as it was.
                if (home == null)
                    return null;

                // A response without homes caches an empty array for an hour, which means no rooms
                // are read during that time.
                _homes = NetatmoJson.obj(home["body"])?["homes"] as JArray ?? new JArray();
                homesFetchedAt = DateTime.UtcNow;
            }

            var schemeAnswered = true;
            var factAnswered   = true;

            foreach (var entry in _homes.OfType<JObject>())
            {
                var id = NetatmoJson.text(entry["id"]);
                // A home with no id or none of the rooms this helper returns is skipped without a
                // homestatus call.
                var rooms = NetatmoRoom.heatingRooms(entry);

                if (id == string.Empty || rooms.Count == 0) // a home with no heated room skips the call
                    continue;

                // The home id is URL-escaped because it goes into the query string.
                var status = apiGet("api/homestatus?home_id=" + Uri.EscapeDataString(id), null, out var outcome, out var code);
                if (scopeCall(status, outcome, code, "api/homestatus", cScopeEnergy))
                    return false;

                // Per-home isolation: an unanswered homestatus must not look like
                // a successful empty report.
                if (status == null)
                {
                    schemeAnswered = false;
                    factAnswered   = false;
                    continue;
                }

                var body = NetatmoJson.obj(status["body"]);

                var statusHome  = NetatmoJson.obj(body?["home"]);
                var statusRooms = statusHome?["rooms"] as JArray;
                var payload     = statusRooms?.OfType<JObject>().ToList() ?? new List<JObject>();

                // The home's therm_mode entries are handed to each room in that home through
                // adoptScheme.
                var roomModes = (statusHome?["therm_mode"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

                foreach (var room in rooms)
                {
                    var rid  = NetatmoJson.text(room["id"]);
                    var data = payload.FirstOrDefault(p => NetatmoJson.text(p["id"]) == rid);

                    // Rooms are keyed by home id, separator and room id, so equal room ids in
                    // different homes stay separate devices.
                    if (data != null) // only a response that contains the room is accepted
                        readDevice($"{id}{NetatmoNames.sep}{rid}", seen,
                            rkey => new NetatmoRoom(rkey, id, rid),
                            target =>
                            {
                                target.apply(entry, room, data);
                                target.adoptScheme(roomModes);
                            });
                }
            }

            // With zero heated homes this still holds, so rooms cached earlier are marked
            // unavailable as missing.
            if (factAnswered)
            {
                lock (syncDevices)
                    reportedKinds.Add(nameof(NetatmoRoom));
            }

            if (!schemeAnswered)
                return null;

            return true;
        }

        // A poll or token call that got no usable answer: go offline, and
        // flip the devices unavailable on the second failure in a row
        private void invalidTransport(string message)
        {
            // Trace: the first failure only sets offline, the second makes devices unavailable,
            // and later ones change nothing more because the test is equality with 2.
            onConsole?.Invoke($"SOLNOTECNetatmo > invalidTransport | {message}");
            isOnline = false;
            poller?.Failed();

            pollFailures++;
            if (pollFailures == 2)
                setDevicesAvailability(false);
        }

        // Flip every device whose availability differs and report it
        private void setDevicesAvailability(bool available)
        {
            onConsole?.Invoke($"SOLNOTECNetatmo > setDevicesAvailability | available: {available}");

            // Works on a snapshot and fires onUpdate only for devices whose flag actually changed.
            foreach (var device in devices.Where(d => d.asBase.isAvailable != available))
            {
                device.asBase.isAvailable = available;
                onUpdate?.Invoke(device.asBase);
            }
        }

        //================================================================
        // Forget the tokens, stop polling and release the api client;
        // the devices then go unavailable.
        //================================================================
        public void SignOut()
        {
            // Holding syncHttp makes any apiGet in progress finish first. The token client, write
            // queue and device list stay in place, and Link afterwards rebuilds the API client.
            onConsole?.Invoke("SOLNOTECNetatmo > SignOut");

            lock (syncHttp)
            {
                signOutTag++; // invalidate anything still in flight

                refreshToken = string.Empty;              // so the next Link finds no token and announces LOG IN
                accessToken = string.Empty;
                _homes       = null;
                isOnline = false;
                pollFailures = 0;
                signedOutReported = false;
                invalidGrantAnnounced = false;
                retryHoldUntil = DateTime.MinValue;

                // With the scheduler gone, no further polls run until Link.
                poller?.Dispose();
                poller = null;

                var httpRelease = apiHttp;

                apiHttp     = null;
                try { httpRelease?.Dispose() ; }
                catch (Exception e) { onException?.Invoke("SOLNOTECNetatmo > SignOut", e); }
            }

            // Runs after the lock is released, through the devices snapshot.
            setDevicesAvailability(false);
        }

        //================================================================
        // Force an immediate poll.
        //================================================================
        public void Refresh()
        {
            onConsole?.Invoke("SOLNOTECNetatmo > Refresh");
            // Does nothing before Link or after SignOut or Dispose, because the scheduler is then
            // null.
            poller?.PollNow();
        }

        //================================================================
        // Queue a parent -> Netatmo write, answered asynchronously through onUpdate
        //================================================================
        internal void queueRequest(INetatmoDevice device, Action work)
        {
            // onUpdate fires after every write, whether it succeeded or threw, so the panel
            // re-reads the device state; if the queue is null or refuses the item, it is dropped
            // with only a console line.
            onConsole?.Invoke($"SOLNOTECNetatmo > queueRequest | device: {device.ID}");

            var queue = writeQueue;
            if (queue == null || !queue.TryEnqueue(() =>
            {
                try { work(); }
                catch (Exception e) { onException?.Invoke("NETATMO failed to send a change", e); }

                onUpdate?.Invoke(device.asBase);
            }))
                onConsole?.Invoke("SOLNOTECNetatmo > queueRequest | queue finished - write dropped");
        }

        //================================================================
        // Run a write (not GET) against the api host.
        //================================================================
        internal bool sendCommand(string endpoint, string[] pairs)
        {
            // Sends a POST through apiGet, so writes share the lock, token renewal, retry and
            // rate-limit hold with polling.
            onConsole?.Invoke($"SOLNOTECNetatmo > sendCommand | endpoint = {endpoint} | pairs: {string.Join(",", pairs)}");

            var result = apiGet("api/" + endpoint, SOLNOTECHttp.form(pairs), out var outcome, out var code);
            if (result != null)
                return true;

            // refused ends the session, scope and failed are announced, and limited or noAnswer
            // return false without a message.
            if (outcome == NetatmoCall.refused)
                endSignedOutSession($"{endpoint} refused the call - the panel's current token is likely dead, paste a fresh one and Link; {code}");
            else if (outcome == NetatmoCall.scope)
                onError?.Invoke("netatmo token is missing the thermostat/energy scope - redo the magic connect link and paste a fresh token");
            else if (outcome == NetatmoCall.failed)
                onError?.Invoke($"{endpoint} was rejected: {code}");

            return false;
        }

        //================================================================
        // Unlink: stop the polling chain and dispose idempotently,
        // without touching refreshToken
        //================================================================
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECNetatmo > Dispose");
            // Set first so loops already running in apiGet, refreshAccess and pollCycle stop at
            // their next check.
            disposing = true;

            poller?.Dispose();
            writeQueue?.Dispose();
            poller = null;
            writeQueue = null;

            lock (syncHttp)
            {
                // Taking syncHttp waits for any request in progress before the clients are
                // released.
                apiHttp?.Dispose();
                tokenHttp?.Dispose();
                apiHttp = null;
                tokenHttp = null;
            }

            // Devices are dropped without onUpdate or availability changes.
            lock (syncDevices)
                _devices.Clear();
        }

        private void pollTimedout()
        {
            // Scheduler callback; the result is not used because pollCycle itself reports
            // Succeeded or Failed to the scheduler.
            polling();
        }
    }
}
