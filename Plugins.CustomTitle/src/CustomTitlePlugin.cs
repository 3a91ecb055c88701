/*
 * Keeps the jump-list retriever's enabled flag in step with the global app settings and makes sure
 * a rules file exists at the local rules path. The constructor first applies the current settings
 * snapshot, then subscribes for later changes, then moves an old rules file from the data
 * directory's Scripts\actions.cs, and only then writes the default resource text if no rules file
 * exists. Dispose ends the settings subscription and disposes the title retriever.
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
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _settingsSubscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;

            var snapshot = appSettings.GetSnapshot();
            // Applied before subscribing, so the flag is correct even if no change notification
            // ever arrives.
            ApplySettings(snapshot);
            _settingsSubscription = appSettings.SafeSubscribe(ApplySettings);
            // Migration runs before EnsureRulesFile so an edited old file can take the target path
            // before the default text would be written there.
            MigrateRulesFile(Path.Combine(snapshot.DataDir(), @"Scripts\actions.cs"), _customTitleRetreiver.GetLocalRulesFilePath());
            EnsureRulesFile(_customTitleRetreiver.GetLocalRulesFilePath());
        }

        private void ApplySettings(IGlobalAppSettingsSnapshot snapshot)
        {
            var jumpListSetting = snapshot.Get<bool?>(nameof(AppSettingsKeys.JumpListSettings));
            // An unset setting comes back as null and becomes false, so the jump list stays
            // disabled.
            _jumpListRecentFileRetriever.SetIsEnabled(jumpListSetting.GetValueOrDefault());
        }

        private void MigrateRulesFile(string sourcePath, string targetPath)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    return;
                }
                // An old file that still equals the default text holds no edits, so it is deleted
                // rather than moved.
                if (File.ReadAllText(sourcePath) == Resource.Text)
                {
                    File.Delete(sourcePath);
                }
                else if (!File.Exists(targetPath))
                {
                    EnsureDirectory(targetPath);
                    File.Move(sourcePath, targetPath);
                }
                else
                {
                    // An existing target is replaced only if it still holds the default text;
                    // otherwise both files stay where they are.
                    if (File.ReadAllText(targetPath) == Resource.Text)
                    {
                        File.Delete(targetPath);
                        File.Move(sourcePath, targetPath);
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so a failed migration does not stop plugin
                // construction.
                ApplicationLog.WriteError(exception);
            }
        }

        private void EnsureRulesFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return;
                }
                EnsureDirectory(path);
                File.WriteAllText(path, Resource.Text);
                ApplicationLog.WriteInfo("File finished", path);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private static void EnsureDirectory(string path)
        {
            string directory = Path.GetDirectoryName(path);
            // GetDirectoryName gives null for a root path, in which case nothing is created.
            if (directory != null)
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
        }

        public void Dispose()
        {
            // The retrievers are built outside this class, but only the title retriever is
            // disposed here.
            _settingsSubscription.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
