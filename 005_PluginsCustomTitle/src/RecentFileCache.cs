using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;


namespace Plugins.CustomTitle;

/// <summary>
/// Remembers the document found for the last window asked about (process and title) for a few
/// seconds, so that rules and jump lists are not read again on every call. Asking about another
/// window, or after that time, clears it along with the count of jump-list lookups that found no
/// file.
/// </summary>
public class RecentFileCache
{
	private const int MaxJumpListFileRetries = 3;

	private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(5);

	private ApplicationInfo application;

	private DocumentInfo document;

	private DateTime cachedAtUtc;

	private int jumpListFileRetries;

	public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
	{
		if (this.application is not null
		    && this.application.ProcessId == application.ProcessId
		    && string.Equals(this.application.ProcessName, application.ProcessName, StringComparison.Ordinal)
		    && string.Equals(this.application.WindowTitle, application.WindowTitle, StringComparison.Ordinal)
		    && (document is null || DateTime.UtcNow - cachedAtUtc < MaxAge))
		{
			return document;
		}

		this.application = application;
		document = null;
		jumpListFileRetries = 0;
		return null;
	}

	public void Cache(ApplicationInfo application, DocumentInfo document)
	{
		this.application = application;
		this.document = document;
		cachedAtUtc = DateTime.UtcNow;
	}

	/// <summary>
	/// Counts a lookup that found no jump-list file when countLookup is set, and tells whether
	/// this window has had more of them than are retried.
	/// </summary>
	public bool CheckJumpListFileRetryExceeded(bool countLookup)
	{
		if (countLookup)
		{
			jumpListFileRetries++;
		}

		return jumpListFileRetries > MaxJumpListFileRetries;
	}
}
