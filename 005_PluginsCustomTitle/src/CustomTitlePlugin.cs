/*
 * Sets up the custom-title plugin at startup and keeps one setting in sync. The constructor moves
 * a rules file left in the data directory to the retriever's local rules path. It then makes sure
 * a local rules file exists and applies the current settings snapshot. The settings subscription
 * repeats that last step on each change, switching the jump-list parser on or off. Dispose ends
 * the subscription and disposes the title retriever.
 */
using System;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using System.IO;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        /// <summary>Starts the header line of a rules file, which the rules loader skips.</summary>
        public const string Name = "CustomTitle";

        private readonly CustomTitleRetreiver customTitleRetreiver;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly IDisposable subscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;

            var snapshot = appSettings.GetSnapshot();

            this.subscription = appSettings.SafeSubscribe(this.OnAppSettingsChanged);

            this.customTitleRetreiver = customTitleRetreiver;
            // The move is attempted first; afterwards the next call writes an empty array only if
            // nothing is at the local path, so a local rules file exists there either way.
            this.EnsureLocalRulesCopied(Path.Combine(snapshot.DataDir(), "CustomTitle_rules.json"), this.customTitleRetreiver.GetLocalRulesFilePath());
            this.EnsureLocalRulesCopied(this.customTitleRetreiver.GetLocalRulesFilePath());
            // Applied once directly so the parser's enabled state comes from the current settings
            // at startup, not only after a later change.
            this.OnAppSettingsChanged(snapshot);
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
        {
            // A missing or null setting reads as false through GetValueOrDefault.
            var isEnabled = snapshot.Get<bool?>("enable-jump-list-url-parser");
            this.jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
        }

        /// <summary>
        /// Outcomes: global "[]" is just deleted; local text other than "[]" is kept and the global
        /// file stays; local "[]" is deleted and replaced by the global file. Comparison is on
        /// exact text, so "[ ]" or a trailing newline counts as real rules.
        /// </summary>
        private void EnsureLocalRulesCopied(string globalRules, string localRules)
        {
            try
            {
                if (!File.Exists(globalRules))
                {
                    return;
                }

                // Delete global rules if they are an empty array
                if (File.ReadAllText(globalRules) == "[]")
                {
                    File.Delete(globalRules);
                    return;
                }

                if (File.Exists(localRules))
                {
                    if (File.ReadAllText(localRules) != "[]")
                    {
                        return;
                    }

                    // File.Move does not overwrite an existing destination, so the empty local
                    // file is removed first.
                    File.Delete(localRules);
                }
                else
                {
                    EnsureDirectoryExists(localRules);
                }

                File.Move(globalRules, localRules);
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, so the constructor still goes on to its
                // remaining steps.
                ApplicationLog.WriteError(e);
            }
        }

        private void EnsureLocalRulesCopied(string localRules)
        {
            try
            {
                if (!File.Exists(localRules))
                {
                    EnsureDirectoryExists(localRules);
                    // This writes the same empty-array text that the move logic treats as having
                    // no rules.
                    File.WriteAllText(localRules, "[]");
                    ApplicationLog.WriteInfo("Local CustomTitle rules.json NOT detected. Copying over... (Now empty local rules) {0}", localRules);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName gives null for a root path; CreateDirectory also creates any
            // missing parent folders.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public void Dispose()
        {
            // Ending the subscription stops further calls to OnAppSettingsChanged.
            this.subscription.Dispose();
            this.customTitleRetreiver.Dispose();
        }
    }
}
