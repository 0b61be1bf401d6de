/*
 * Raises Changed when the file at one path may have changed. Two FileSystemWatchers are rooted at
 * the file's grandparent directory and include subdirectories. One is filtered to the file name
 * and reports file events. The other reports renames that affect the file's directory. Start
 * rebuilds both watchers, Stop removes them, and both share one lock.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;


namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object syncRoot;

	private FileSystemWatcher fileWatcher;

	private FileSystemWatcher directoryWatcher;

	private readonly string path;

	private readonly string fileName;

	private readonly string directory;

	private readonly string parentDirectory;

	public event EventHandler Changed = delegate { };

	/// <summary>
	/// For C:\a\b\title.txt, directory is C:\a\b and parentDirectory is C:\a, where both watchers
	/// are rooted.
	/// </summary>
	public CustomTitleFileWatcher(string path)
	{
		syncRoot = new object();
		this.path = path;
		directory = Path.GetDirectoryName(path);
		fileName = Path.GetFileName(path);
		parentDirectory = Path.GetDirectoryName(directory);
	}

	public void Start()
	{
		lock (syncRoot)
		{
			try
			{
				// Stopping first disposes watchers from an earlier Start, so that a repeated Start
				// replaces them.
				Stop();
				fileWatcher = new FileSystemWatcher(parentDirectory, fileName);
				fileWatcher.Created += OnFileChanged;
				fileWatcher.Renamed += OnFileChanged;
				fileWatcher.Changed += OnFileChanged;
				fileWatcher.Deleted += OnFileChanged;
				fileWatcher.EnableRaisingEvents = true;
				directoryWatcher = new FileSystemWatcher(parentDirectory);
				directoryWatcher.Renamed += OnDirectoryRenamed;
				directoryWatcher.EnableRaisingEvents = true;
				fileWatcher.IncludeSubdirectories = true;
				directoryWatcher.IncludeSubdirectories = true;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
	}

	public void Stop()
	{
		lock (syncRoot)
		{
			if (fileWatcher != null)
			{
				fileWatcher.EnableRaisingEvents = false;
				fileWatcher.Changed -= OnFileChanged;
				fileWatcher.Renamed -= OnFileChanged;
				fileWatcher.Deleted -= OnFileChanged;
				fileWatcher.Created -= OnFileChanged;
				fileWatcher.Dispose();
				fileWatcher = null;
			}
			if (directoryWatcher != null)
			{
				directoryWatcher.EnableRaisingEvents = false;
				directoryWatcher.Renamed -= OnDirectoryRenamed;
				directoryWatcher.Dispose();
				directoryWatcher = null;
			}
		}
	}

	private void OnFileChanged(object sender, FileSystemEventArgs e)
	{
		lock (syncRoot)
		{
			// The name filter matches in every subdirectory, so only the exact path, ignoring
			// case, passes. The null check drops events that arrive after Stop.
			if (fileWatcher != null && string.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
			{
				RaiseChanged();
			}
		}
	}

	private void OnDirectoryRenamed(object sender, RenamedEventArgs e)
	{
		// This fires when the directory is renamed away or onto its name with the file inside, or
		// when the file itself is renamed away.
		if ((string.Compare(e.OldFullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || (string.Compare(e.FullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || string.Compare(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
		{
			RaiseChanged();
		}
	}

	private void RaiseChanged()
	{
		Changed(this, EventArgs.Empty);
	}
}
