using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheFailedItems, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        #region Private Nested Types

        /// <summary>
        /// POCO class holding configuration rules.
        /// </summary>
        private class CustomTitleRule
        {
            #region Properties

            /// <summary>
            /// Gets or sets process name.
            /// </summary>
            public string ProcessName { get; set; }

            /// <summary>
            /// Gets or sets regular expression used to retrieve document group name from window title.
            /// Using first non-empty matched group as document group name.
            /// </summary>
            public string TitlePattern { get; set; }

            /// <summary>
            /// Gets or sets regular expression used to retrieve document name from window title.
            /// Using first non-empty matched group as document name.
            /// </summary>
            public string DocumentPattern { get; set; }

            /// <summary>
            /// Gets or sets replace pattern applied with <see cref="TitlePattern"/> to get document group name.
            /// </summary>
            public string TitleReplacement { get; set; }

            /// <summary>
            /// Gets or sets replace pattern applied with <see cref="DocumentPattern"/> to get document name.
            /// </summary>
            public string DocumentReplacement { get; set; }

            #endregion
        }

        #endregion

        #region Fields

        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;
        private readonly object syncLock = new object();
        private CustomTitleFileWatcher fileWatcher;
        private string localRulesFilePath;
        private string commonRulesFilePath;
        private CustomTitleRule[] rules;

        #endregion

        #region Class Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commonRulesDir">Directory for recognition rules that are common for all users</param>
        /// <param name="localRulesDir">Directory for recognition rules that are local to current user</param>
        /// <param name="jumpListRecentFileRetriever"><see cref="JumpListRecentFileRetriever"/> instance used to retrieve file paths from Jump Lists</param>
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.recentFileCache = new RecentFileCache();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets file path of common rules file.
        /// </summary>
        /// <returns>File path</returns>
        public string GetCommonRulesFilePath()
        {
            return Path.Combine(this.commonRulesDir, "CommonRules.txt");
        }

        /// <summary>
        /// Gets file path of local rules file.
        /// </summary>
        /// <returns>File path</returns>
        public string GetLocalRulesFilePath()
        {
            return Path.Combine(this.localRulesDir, "LocalRules.txt");
        }

        private string LocalRulesFilePath
        {
            get
            {
                if (this.localRulesFilePath == null)
                {
                    this.localRulesFilePath = this.GetLocalRulesFilePath();
                    this.EnsureFileWatcher();
                }
                return this.localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get
            {
                return this.commonRulesFilePath ??= this.GetCommonRulesFilePath();
            }
        }

        private CustomTitleRule[] Rules
        {
            get
            {
                return this.rules ??= ParseRules(this.LocalRulesFilePath)
                    .Union(ParseRules(this.CommonRulesFilePath))
                    .ToArray();
            }
        }

        #endregion

        #region IDocumentRetreiver Members

        /// <summary>
        /// Gets document from application info.
        /// </summary>
        /// <param name="application">Application information</param>
        /// <returns>Document information: document group and document name if applicable</returns>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (this.syncLock)
            {
                if (this.Rules != null)
                {
                    var cached = this.recentFileCache.GetOrClearFromCache(application);
                    if (cached != null)
                    {
                        return cached;
                    }

                    foreach (var rule in this.Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string docGroup = "";
                        string docName = "";

                        // Parse document group name
                        if (rule.TitleReplacement != null)
                        {
                            if (!TryGetReplaceValue(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out docGroup))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (var i = 1; i < match.Groups.Count; i++)
                                {
                                    docGroup = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(docGroup))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // Parse document name
                        if (rule.DocumentPattern != null)
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                if (!TryGetReplaceValue(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out docName))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                var match = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (match.Success && match.Groups.Count >= 2)
                                {
                                    for (var i = 1; i < match.Groups.Count; i++)
                                    {
                                        docName = match.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(docName))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            docName = docGroup;
                        }

                        if (!string.IsNullOrEmpty(docGroup))
                        {
                            DocumentInfo document;
                            if (this.jumpListRecentFileRetriever.IsEnabled)
                            {
                                // Retrieve document path from Jump List recent files,
                                // falling back to the name parsed from the window title.
                                var (docPath, docPathRetried) = this.jumpListRecentFileRetriever.GetRecentFilePathDocument(docGroup, application.ProcessId!.Value);
                                document = new DocumentInfo
                                {
                                    DocumentGroupName = docGroup
                                };
                                document.DocumentName = docPath ?? docName;
                                document.DocumentType = "CustomTitle";

                                if (docPathRetried && (docPath != null || this.recentFileCache.CheckJumpListFileRetryExceeded(true)))
                                {
                                    this.recentFileCache.Cache(application, document);
                                }
                            }
                            else
                            {
                                document = new DocumentInfo()
                                {
                                    DocumentGroupName = docGroup,
                                    DocumentName = docName,
                                    DocumentType = "CustomTitle"
                                };

                                this.recentFileCache.Cache(application, document);
                            }
                            return document;
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Replace portion of the source string using given pattern.
        /// </summary>
        /// <param name="source">Source string</param>
        /// <param name="regex">Regex to apply on the source string</param>
        /// <param name="pattern">Pattern to apply on the source string</param>
        /// <param name="result">Resulting string</param>
        /// <returns>True if rule was applied</returns>
        private bool TryGetReplaceValue(
            string source,
            string regex,
            string pattern,
            out string result)
        {
            int repIdx = 0;
            result = Regex.Replace(source, regex, m =>
            {
                repIdx++;
                return m.Result(pattern);
            });
            return repIdx > 0;
        }

        /// <summary>
        /// Dispose resources.
        /// </summary>
        public void Dispose()
        {
            lock (this.syncLock)
            {
                this.DisposeFileWatcher();
            }
        }

        /// <summary>
        /// Ensure file watcher is created.
        /// </summary>
        private void EnsureFileWatcher()
        {
            try
            {
                this.DisposeFileWatcher();
                this.fileWatcher = new CustomTitleFileWatcher(this.LocalRulesFilePath);
                this.fileWatcher.Changed += this.OnRulesFileChanged;
                this.fileWatcher.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Dispose file watcher.
        /// </summary>
        private void DisposeFileWatcher()
        {
            if (this.fileWatcher != null)
            {
                this.fileWatcher.Stop();
                this.fileWatcher.Changed -= this.OnRulesFileChanged;
                this.fileWatcher = null;
            }
        }

        /// <summary>
        /// Invoked when watched file is changed.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void OnRulesFileChanged(object sender, EventArgs e)
        {
            lock (this.syncLock)
            {
                this.rules = null;
            }
        }

        /// <summary>
        /// Parse rules from files.
        /// </summary>
        /// <param name="filePath">File path to parse rules from</param>
        /// <returns>Rules from given file</returns>
        private static CustomTitleRule[] ParseRules(string filePath)
        {
            try
            {
                string fileContents = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        fileContents = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });
                return fileContents
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !x.StartsWith("#")) // Comment
                    .Where(x => x.IndexOf('\t') > 0)
                    .Select(x =>
                    {
                        var parts = x.Split('\t');
                        return new CustomTitleRule
                        {
                            ProcessName = parts[0].Trim(),
                            TitlePattern = parts[1].Trim(),
                            DocumentPattern = GetTrimmedPart(parts, 2),
                            TitleReplacement = GetTrimmedPart(parts, 3),
                            DocumentReplacement = GetTrimmedPart(parts, 4)
                        };
                    })
                    .ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return new CustomTitleRule[0];
            }
        }

        /// <summary>
        /// Get value of array item at given index.
        /// </summary>
        /// <remarks>
        /// Method return null if there is no item at given index or if the value
        /// of array item is empty string after being trimmed.
        /// </remarks>
        /// <param name="items">Array to get item from</param>
        /// <param name="index">Index to use</param>
        /// <returns>Trimmed value or null if conditions are not met</returns>
        internal static string GetTrimmedPart(string[] items, int index)
        {
            if (items.Length <= index)
            {
                return null;
            }

            var value = items[index]?.Trim();
            if (value != null && !string.IsNullOrEmpty(value))
            {
                return value;
            }

            return null;
        }

        #endregion
    }
}
