/*
 * Wraps calls to the product API. Every request goes through Call, which attaches the bearer token
 * from the vault and posts a JSON body when one is given. On a 401 it refreshes the tokens once
 * and repeats the request. Login trades an SSO assertion for tokens and stores the lowercased
 * account email as owner. Prepare relies on that owner: it checks that the account still matches,
 * finds or provisions one enabled Windows device, and returns the device id with its desktop
 * profile text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Cydavio {
    public sealed class ApiClient : IDisposable {
        readonly Vault vault;
        readonly HttpClient http;
        public ApiClient(Vault v) {
            vault = v;
            // Redirects and proxies are off, and a response body larger than 2,000,000 bytes makes
            // the send fail.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(25) };
            http.MaxResponseContentBufferSize = 2000000;
        }
        public async Task<string> Call(string path, object body = null, bool auth = true, bool retry = true) {
            // Only absolute paths with no ".." and no scheme are accepted, so every request stays
            // under Product.Api.
            if (!path.StartsWith("/") || path.Contains("..") || path.Contains("://")) throw new InvalidOperationException("E_API_PATH");
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Product.Api + path)) {
                if (auth) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", vault.Get("access"));
                if (body != null) request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request)) {
                    // Refresh is tried only once, because both the refresh call and the repeated
                    // call pass retry false. A second 401 therefore throws ApiError instead of
                    // looping.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && auth && retry && vault.Get("refresh") != "") {
                        var refreshed = await Call("/auth/refresh", Json.Map("refresh_token", vault.Get("refresh")), false, false);
                        var tokens = Json.Obj(refreshed);
                        SaveTokens(tokens);
                        return await Call(path, body, true, false);
                    }
                    if (!response.IsSuccessStatusCode) throw new ApiError((int)response.StatusCode);
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }
        public void SaveTokens(Dictionary<string, object> tokens) {
            // Both tokens must be non-empty before either is stored, so a partial reply never
            // replaces a working pair.
            if (Json.Str(tokens, "access_token") == "" || Json.Str(tokens, "refresh_token") == "") throw new InvalidOperationException("E_LOGIN");
            vault.Set("access", tokens["access_token"]);
            vault.Set("refresh", tokens["refresh_token"]);
        }
        public async Task Login(string assertion) {
            var tokens = Json.Obj(await Call("/auth/sso", Json.Map("assertion", assertion), false, false));
            SaveTokens(tokens);
            var me = Json.Obj(await Call("/me"));
            var owner = Json.Str(me, "email").ToLowerInvariant();
            if (owner == "") throw new InvalidOperationException("E_LOGIN");
            // When a different account logs in, the stored device and pending marker are dropped
            // so the new owner does not reuse them.
            if (vault.Get("owner") != owner) vault.Remove("device", "pending_provision");
            vault.Set("owner", owner);
        }
        public async Task<Dictionary<string, object>> Prepare() {
            var me = Json.Obj(await Call("/me"));
            if (Json.Str(me, "email").ToLowerInvariant() != vault.Get("owner")) throw new InvalidOperationException("E_ACCOUNT");
            if (vault.Get("installation") == "") vault.Set("installation", Guid.NewGuid().ToString("N"));
            // The name uses the first 12 hex characters of the installation GUID, e.g. "CYDAVIO
            // Windows 3f2a9c01b7de".
            var name = "CYDAVIO Windows " + vault.Get("installation").Substring(0, 12);
            var devices = ((object[])Json.Read(await Call("/devices"))).Cast<Dictionary<string, object>>().ToArray();
            var matching = devices.Where(x => Json.Str(x, "name") == name && Json.Str(x, "platform") == "WINDOWS" && Json.Bool(x, "enabled")).ToArray();
            if (matching.Length > 1) throw new InvalidOperationException("E_DEVICE_DUPLICATE");
            var device = matching.FirstOrDefault();
            if (device == null) {
                // A stored device with no enabled match is treated as disabled on the server, and
                // no new device is provisioned.
                if (vault.Get("device") != "") throw new InvalidOperationException("E_DEVICE_DISABLED");
                // The marker set below outlives a failed provision, which blocks a second attempt
                // that could create a duplicate device.
                if (vault.Get("pending_provision") != "") throw new InvalidOperationException("E_DEVICE_PENDING");
                var nodes = ((object[])Json.Read(await Call("/nodes"))).Cast<Dictionary<string, object>>();
                var node = nodes.FirstOrDefault(x => !Json.Bool(x, "locked") && Json.Str(x, "status") == "AVAILABLE" && x.ContainsKey("amneziawg") && x["amneziawg"] != null);
                if (node == null) throw new InvalidOperationException("E_NODE");
                vault.Set("pending_provision", "1");
                // A 4xx reply means the server refused, so the marker is cleared to allow a retry.
                // Network errors and 5xx replies keep it, since the device may already exist.
                try { device = Json.Obj(await Call("/devices/provision", Json.Map("name", name, "platform", "WINDOWS", "node_id", node["id"], "device_identifier", vault.Get("installation"), "routing_mode", "global"))); }
                catch (ApiError ex) { if (ex.Status >= 400 && ex.Status < 500) vault.Remove("pending_provision"); throw; }
            }
            vault.Set("device", device["id"]);
            vault.Remove("pending_provision");
            // Convert.ToInt32 turns the parsed JSON number into an integer for the URL path.
            var profile = await Call("/devices/" + Convert.ToInt32(device["id"]) + "/desktop.conf?routing_mode=global");
            return Json.Map("id", device["id"], "profile", profile);
        }
        public void Dispose() { http.Dispose(); }
    }
}
