/*
 * Checks Azure AD tenants and app credentials over HTTP. It can test whether a tenant's OpenID
 * configuration can be fetched and whether a client-credentials token request succeeds, mapping
 * the OAuth error code to an enum. It can also test whether a token obtained that way can list
 * users through Microsoft Graph. The two credential checks share AquireAuthorizationToken, which
 * returns the raw response body, or an empty string when the request itself fails; callers treat
 * empty as failure. Each call creates its own HttpClient.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BravoTo.Module.Common.Validation
{
    public static class AzureADValidation
    {
        private static class MicrosoftEndpoints
        {
            public static readonly string OpenIdEndpoint = "https://login.microsoftonline.com/{tenant}/v2.0/.well-known/openid-configuration";
            public static readonly string Oauth2TokenEndpoint = "https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token";
            public static readonly string TenantReplaceString = "{tenant}";
            public static readonly string GraphUsersEnpoint = "https://graph.microsoft.com/v1.0/users";
        }

        /// <summary>
        /// Negative values are failures; ValidateAzureClientCredentials maps OAuth error codes onto
        /// them.
        /// </summary>
        public enum AzureCredentialsState
        {
            CREDENTIALS_VALID = 0,
            APP_ID_NOT_FOUND = -1,
            APP_SECRET_WRONG = -2,
            TENANT_ID_NOT_EXISTS = -3,
            UNKNOWN_ERROR = -4
        }

        public static async Task<bool> CheckIfTenantIdExists(string tenantId)
        {
            HttpClient httpClient = new HttpClient();
            string openIdEndpoint = MicrosoftEndpoints.OpenIdEndpoint.Replace(MicrosoftEndpoints.TenantReplaceString, tenantId);

            try
            {
                // GetStringAsync throws on a non-success status, so an unknown tenant ends up in
                // the catch rather than reaching the parse.
                string response = await httpClient.GetStringAsync(openIdEndpoint);
                JObject jObj = JsonConvert.DeserializeObject<JObject>(response);

                // A configuration document without token_endpoint is treated as a nonexistent
                // tenant.
                if (jObj.Properties().Count(prop => prop.Name.Equals("token_endpoint")) < 1)
                {
                    return false;
                }
            }
            catch
            {
                // Network errors, error statuses and unparsable JSON all give false, so false
                // cannot tell a missing tenant from being offline.
                return false;
            }

            return true;
        }

        public static async Task<AzureCredentialsState> ValidateAzureClientCredentials(string tenantId, string appId, string appSecret)
        {
            // Missing inputs report UNKNOWN_ERROR rather than a specific cause.
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(appSecret))
            {
                return AzureCredentialsState.UNKNOWN_ERROR;
            }

            // PostAsync does not throw on 400 or 401 responses, so the OAuth error body reaches
            // the parsing below.
            string response = await AquireAuthorizationToken(tenantId, appId, appSecret);

            if (string.IsNullOrWhiteSpace(response))
            {
                return AzureCredentialsState.UNKNOWN_ERROR;
            }

            JObject jObj = JsonConvert.DeserializeObject<JObject>(response);
            // Only the presence of an "error" property decides the outcome; a body without one
            // counts as valid.
            JProperty errorProp = jObj.Properties().Where(prop => prop.Name == "error").FirstOrDefault();

            if (errorProp != null)
            {
                // Exact, case-sensitive matches on the OAuth error code; any other code falls
                // through to UNKNOWN_ERROR.
                if (errorProp.Value.ToString().Equals("unauthorized_client"))
                {
                    return AzureCredentialsState.APP_ID_NOT_FOUND;
                }

                if (errorProp.Value.ToString().Equals("invalid_client"))
                {
                    return AzureCredentialsState.APP_SECRET_WRONG;
                }

                if (errorProp.Value.ToString().Equals("invalid_request"))
                {
                    return AzureCredentialsState.TENANT_ID_NOT_EXISTS;
                }

                return AzureCredentialsState.UNKNOWN_ERROR;
            }

            return AzureCredentialsState.CREDENTIALS_VALID;
        }

        public static async Task<bool> CheckUserPermissionOfApp(string tenantId, string appId, string appSecret)
        {
            // Unlike ValidateAzureClientCredentials, inputs are not checked here; null id or
            // secret are sent as empty values.
            string response = await AquireAuthorizationToken(tenantId, appId, appSecret);

            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            JObject jObj = JsonConvert.DeserializeObject<JObject>(response);

            var tokenType = jObj.Properties().Where(prop => prop.Name == "token_type");
            var accessToken = jObj.Properties().Where(prop => prop.Name == "access_token");

            // Both fields are needed to build the Authorization header, e.g. scheme "Bearer" with
            // the token as its parameter.
            if (tokenType.Count() > 0 && accessToken.Count() > 0)
            {
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(tokenType.First().Value.ToString(), accessToken.First().Value.ToString());

                string userRequestUrl = MicrosoftEndpoints.GraphUsersEnpoint;
                try
                {

                    var result = await httpClient.GetAsync(userRequestUrl);

                    // Only 200 counts; any other status, such as 401 or 403, and any request
                    // exception give false.
                    if (result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        private static async Task<string> AquireAuthorizationToken(string tenantId, string appId, string appSecret)
        {
            // A form-encoded client-credentials grant: id and secret are percent-escaped with null
            // treated as empty, and the scope requests the app's default Graph permissions.
            string requestBody = $"client_id={Uri.EscapeDataString(appId ?? "")}&scope=https%3A%2F%2Fgraph.microsoft.com%2F.default&client_secret={Uri.EscapeDataString(appSecret ?? "")}&grant_type=client_credentials";

            var content = new StringContent(requestBody, Encoding.UTF8, "application/x-www-form-urlencoded");
            HttpClient httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Host = "login.microsoftonline.com";
            string oauthEndpoint = MicrosoftEndpoints.Oauth2TokenEndpoint.Replace(MicrosoftEndpoints.TenantReplaceString, tenantId);

            try
            {
                var result = await httpClient.PostAsync(oauthEndpoint, content);
                // The body is read whatever the status code, so error JSON is passed back to
                // callers.
                return result.Content.ReadAsStringAsync().Result;
            }
            catch
            {
                // Empty means no response was obtained; callers map it to UNKNOWN_ERROR or false.
                return "";
            }
        }
    }
}
