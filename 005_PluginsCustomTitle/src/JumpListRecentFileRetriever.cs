using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;


namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a recently used file by its name in the user's automatic-destination
/// jump lists. Each jump-list file is read again only after it changes.
/// </summary>
public class JumpListRecentFileRetriever
{
	private readonly Dictionary<string, AutomaticDestinationWithTimestamp> destinations = new(StringComparer.OrdinalIgnoreCase);

	private volatile bool isEnabled;

	public bool IsEnabled => isEnabled;

	public void SetIsEnabled(bool isEnabled)
	{
		this.isEnabled = isEnabled;
	}

	/// <summary>
	/// The path of the most recently used jump-list entry whose file name is the title, or null.
	/// canCache is false when a jump-list file could not be read, since a later call may find it.
	/// </summary>
	public (string path, bool canCache) GetRecentFilePathDocument(string title, int processId)
	{
		string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
		if (!Directory.Exists(directory))
		{
			return (null, true);
		}

		string path = null;
		DateTime lastUsed = DateTime.MinValue;
		bool canCache = true;
		lock (destinations)
		{
			foreach (string file in Directory.GetFiles(directory, "*.automaticDestinations-ms"))
			{
				try
				{
					DateTime timestamp = File.GetLastWriteTimeUtc(file);
					if (!destinations.TryGetValue(file, out AutomaticDestinationWithTimestamp destination) || destination.Timestamp != timestamp)
					{
						destination = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
						destinations[file] = destination;
					}

					foreach (DestListEntry entry in destination.AutomaticDestination.DestListEntries)
					{
						if (entry.LastUsedUtc > lastUsed && string.Equals(Path.GetFileName(entry.Path), title, StringComparison.OrdinalIgnoreCase))
						{
							path = entry.Path;
							lastUsed = entry.LastUsedUtc;
						}
					}
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					canCache = false;
				}
			}
		}

		return (path, canCache);
	}
}
