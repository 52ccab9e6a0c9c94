/*
 * Keeps one agent token for the whole process. The first call to GetAgentToken loads it lazily
 * from the SDK agent auth settings file, and SetAgentToken can overwrite it at any time. Both
 * paths write the static field under the same lock.
 */
using FensaTra.SDK.Modules.Agent;
using FensaTra.SDK.Services;
using FensaTra.SDK.Setup;

namespace torrelio.Agents.Sdk.Common.Base {
    public static class BaseToken {
        private static string token = string.Empty;
        private static readonly object Instancelock = new object();
        /// <summary>
        /// On a failed read this logs the failure and returns empty, and a null Success yields
        /// null. Either value leaves the token unset, so the next GetAgentToken call reads the file
        /// again.
        /// </summary>
        private static string ConsultAgentToken() {
            var settingsResult = new SettingsFileService().ReadFromFile<SDKAgentAuthSettings>();
            if(settingsResult.IsFailure) {
                AgentSDK.Log.Error(settingsResult.Failure,
                    $"An error occurred while trying to read SDK Agent Auth Settings file.");
                return string.Empty;
            }

            return settingsResult.Success?.AgentToken;
        }

        // a new registration replaces the token held
        internal static void SetAgentToken(string agentToken) {
            lock(Instancelock) {
                token = agentToken;
            }
        }

        public static string GetAgentToken() {
            // The unlocked check serves an already cached token without contention. The check
            // inside the lock stops concurrent first callers from each reading the settings file.
            if (!string.IsNullOrEmpty(token))
                return token;
            lock(Instancelock) {
                if (string.IsNullOrEmpty(token)) {
                    token = ConsultAgentToken();
                }
            }
            return token;
        }
    }
}
