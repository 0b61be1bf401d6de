/*
 * Maps a tracked application's window title to a document by matching it against tab-separated
 * rules read from a local and a common rules file. GetDocument first asks recentFileCache for an
 * earlier result. It then tries the rules for the process in file order and returns the first that
 * yields a non-empty title, optionally resolving the document name through the jump-list retriever
 * and caching the result. The first lookup loads the rules and starts a watcher on the local file;
 * a change event clears the loaded rules so the next call reads both files again. One lock,
 * watchLock, serialises lookups, rule resets and disposal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.ComputerInformation;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        #region Private fields

        private readonly string rootRulesDir;
        private readonly string localRulesDir;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;

        /// <summary>
        /// Guards customTitleRules and fileWatcher; GetDocument, the change handler and Dispose all
        /// take it, so rules cannot be cleared while a lookup is iterating them.
        /// </summary>
        private readonly object watchLock = new ();
        private CustomTitleFileWatcher fileWatcher;
        private string localRulesFilePath;
        private string commonRulesFilePath;
        private TitleRule[] customTitleRules;

        #endregion

        #region Public properties

        #region private string LocalRulesFilePath

        private string LocalRulesFilePath
        {
            get
            {
                // The path is assigned before the watcher starts because
                // WatchRuleChangesOnCompletion reads LocalRulesFilePath again; with the field
                // still null that read would recurse. Once set, the field is never reset, so the
                // watcher is created only once.
                if (localRulesFilePath is null)
                {
                    localRulesFilePath = GetLocalRulesFilePath();
                    WatchRuleChangesOnCompletion();
                }
                return localRulesFilePath;
            }
        }
        #endregion

        #region private string CommonRulesFilePath

        private string CommonRulesFilePath => commonRulesFilePath ??= GetCommonRulesFilePath();
        #endregion

        #region private TitleRule[] CustomTitleRules

        /// <summary>
        /// Local rules come first, so a local rule wins over a common rule for the same window.
        /// Union compares TitleRule instances by reference, so every loaded rule is kept. A null
        /// field, set by the change handler, makes the next access reload both files.
        /// </summary>
        private TitleRule[] CustomTitleRules => customTitleRules ??= CustomTitleDataFileLoader(LocalRulesFilePath).Union(CustomTitleDataFileLoader(CommonRulesFilePath)).ToArray();
        #endregion

        #endregion

        #region Constructor

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            rootRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentFileCache = new RecentFileCache();
        }
        #endregion

        #region Public methods

        #region public DocumentInfo GetDocument(ApplicationInfo application)

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (watchLock)
            {
                if (CustomTitleRules is not null)
                {
                    // A cached result for this application short-circuits all regex work.
                    DocumentInfo info = recentFileCache.GetOrClearFromCache(application);
                    if (info is not null)
                    {
                        return info;
                    }

                    // Process names are compared ignoring case, so "WINWORD" matches a rule for
                    // "winword".
                    foreach (TitleRule rule in CustomTitleRules
                        .Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        string title;
                        if (rule.TitleReplacement is not null)
                        {
                            // With a replacement, the whole title is rewritten and a rule whose
                            // pattern does not match is skipped. Example: "Report.docx - Word"
                            // with pattern "(.*) - Word" and replacement "$1" gives "Report.docx".
                            if (!TryTitle(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out string simpleTitle)) continue;
                            title = simpleTitle;
                        }
                        else
                        {
                            // Without a replacement, the title is the first capture group that is
                            // non-empty after trimming. Example: "^(.*?) - (.*)$" on " - Word"
                            // gives "" then "Word", so title is "Word". No match or no groups
                            // leaves it empty.
                            Match match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            title = "";
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (int i = 1; i < match.Groups.Count; i++)
                                {
                                    title = match.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(title))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        string name;
                        // AltTitleReplacement is used only together with AltTitlePattern. A
                        // non-matching alt replacement pattern skips the whole rule, while a
                        // non-matching alt group pattern just leaves name empty.
                        if (rule.AltTitlePattern is not null)
                        {
                            if (rule.AltTitleReplacement is not null)
                            {
                                if (!TryTitle(application.WindowTitle, rule.AltTitlePattern, rule.AltTitleReplacement, out string altTitle))
                                {
                                    continue;
                                }
                                name = altTitle;
                            }
                            else
                            {
                                Match match = Regex.Match(application.WindowTitle, rule.AltTitlePattern);
                                name = "";
                                if (match.Success && match.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < match.Groups.Count; i++)
                                    {
                                        name = match.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(name))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            name = title;
                        }

                        // An empty title lets the next rule for the process try; if none succeeds
                        // the method returns null.
                        if (!string.IsNullOrEmpty(title))
                        {
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                (string jumpListFile, bool canCache) = jumpListRecentFileRetriever.GetRecentFilePathDocument(title, (int)application.ProcessId!);
                                // A file path from the jump list replaces the rule-derived name,
                                // while the title still becomes the group name.
                                info = new DocumentInfo { DocumentGroupName = title, DocumentName = jumpListFile ?? name, DocumentType = "FilePath" };
                                if (canCache)
                                {
                                    // Results are cached only when the jump-list retriever allows
                                    // it and either a file was found or
                                    // CheckJumpListFileRetryExceeded(true) returns true; otherwise
                                    // the next call tries the jump list again.
                                    if (jumpListFile is not null || recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        recentFileCache.Cache(application, info);
                                    }
                                }
                            }
                            else
                            {
                                info = new DocumentInfo { DocumentGroupName = title, DocumentName = name, DocumentType = "FilePath" };
                                recentFileCache.Cache(application, info);
                            }

                            return info;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Reports whether the pattern matched at all, because Regex.Replace alone returns the
        /// input unchanged when nothing matches. On no match, title still receives the original
        /// windowTitle.
        /// </summary>
        private bool TryTitle(string windowTitle, string titlePattern, string? titleReplacement, out string title)
        {
            int matchCount = 0;

            title = Regex.Replace(windowTitle, titlePattern, Replace);
            return matchCount != 0;

            string Replace(Match m)
            {
                // The evaluator runs once per match, so the captured counter ends as the number of
                // matches.
                ++matchCount;
                // Match.Result expands substitutions such as $1 within the matched part only;
                // unmatched text around it stays in the result.
                return m.Result(titleReplacement!);
            }
        }

        #endregion
        #endregion

        #region Watcher

        #region private void WatchRuleChangesOnCompletion()

        private void WatchRuleChangesOnCompletion()
        {
            try
            {
                DisposeWatcher();

                // Only the local rules file is watched. Failures here are logged and swallowed, so
                // rules still load but are not reloaded on change.
                fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath!);
                fileWatcher.Changed += OnWatchRuleFileChanged;
                fileWatcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
        #endregion

        #region private void DisposeWatcher()
        private void DisposeWatcher()
        {
            if (fileWatcher is not null)
            {
                // Unsubscribing before Stop keeps a late event from reaching this instance.
                fileWatcher.Changed -= OnWatchRuleFileChanged;
                fileWatcher.Stop();
                fileWatcher = null;
            }
        }
        #endregion

        #region private void OnWatchRuleFileChanged(object sender, EventArgs args)
        private void OnWatchRuleFileChanged(object sender, EventArgs args)
        {
            lock (watchLock)
            {
                // Only the rules are dropped; entries already held in recentFileCache are not
                // touched here.
                customTitleRules = null;
            }
        }
        #endregion

        #region public void Dispose()
        public void Dispose()
        {
            lock (watchLock)
            {
                DisposeWatcher();
            }
        }
        #endregion

        #endregion

        #region Data

        #region TitleRule
        /// <summary>
        /// Filled from one tab-separated line: column 0 is the process name, 1 the title pattern, 4
        /// the alt pattern, 6 the alt replacement and 7 the title replacement. Other columns are
        /// not read.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string AltTitlePattern { get; set; }
            public string TitleReplacement { get; set; }
            public string AltTitleReplacement { get; set; }
        }
        #endregion

        #region public string GetCommonRulesFilePath()
        /// <summary>

        /// Returns the CommonRules file path.
        /// </summary>

        public string GetCommonRulesFilePath()
        {
            // rootRulesDir holds the commonRulesDir passed to the constructor.
            return Path.Combine(rootRulesDir, "CustomTitle.rules.txt");
        }
        #endregion

        #region public string GetLocalRulesFilePath()
        /// <summary>

        /// Returns the LocalRules file path.
        /// </summary>

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "LocalCustomTitle.rules.txt");
        }
        #endregion

        #region private static TitleRule[] CustomTitleDataFileLoader(string rulesFile)
        private static TitleRule[] CustomTitleDataFileLoader(string rulesFile)
        {
            try
            {
                // A missing file leaves text empty, which produces an empty rule array.
                string text = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(rulesFile))
                    {
                        text = File.ReadAllText(rulesFile, System.Text.Encoding.UTF8);
                    }
                });

                // Lines are split on Environment.NewLine exactly. Lines starting with
                // CustomTitlePlugin.Name are skipped, as are lines whose first tab is missing or
                // at position 0, so every kept row has a process name and a fields[1]. Splitting
                // with StringSplitOptions.None keeps empty fields, so column positions stay fixed.
                return text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(s => !s.StartsWith(CustomTitlePlugin.Name) && s.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(row => row.Split('\t', StringSplitOptions.None)).Select(fields =>
                        new TitleRule
                        {
                            ProcessName = fields[0].Trim(),
                            TitlePattern = fields[1].Trim(),
                            AltTitlePattern = GetFieldOrNull(fields, 4),
                            TitleReplacement = GetFieldOrNull(fields, 7),
                            AltTitleReplacement = GetFieldOrNull(fields, 6)
                        }).ToArray();
            }
            catch (Exception ex)
            {
                // Any read or parse failure yields no rules from this file instead of an exception
                // in GetDocument.
                ApplicationLog.WriteError(ex);
                return new TitleRule[0];
            }
        }
        #endregion

        #region internal static string GetFieldOrNull(string[] fields, int index)

        internal static string GetFieldOrNull(string[] fields, int index)
        {
            // Returns null both for a column past the end of the row and for a blank one. Example:
            // a five-field row asked for index 7 gives null, so empty columns never become empty
            // patterns or replacements.
            if (fields.Length > index)
            {
                var field = fields[index]?.Trim();
                if (string.IsNullOrEmpty(field))
                {
                    return null;
                }
                return field;
            }
            return null;
        }
        #endregion

        #endregion
    }
}
