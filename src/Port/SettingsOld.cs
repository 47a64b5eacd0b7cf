/*
 * Works out and creates the folders for settings, cache, logs and temporary files, then maps cache
 * names and ids to file paths inside them. Android takes its folders from the caller, while other
 * systems build them under a per-user folder named after the product.
 */
using System;
using System.IO;

namespace Port {
    class SettingsOld {
	    public const string Product = "The Wild";

	    public const string CACHE_ASSETS = "asset";
	    public const string CACHE_LIBRARY = "library";

	    public string  settingsPath  { get; private set; }
	    public string  LogPath       { get; private set; }
	    public string  TimingLogPath { get; private set; }

	    string  LocalPath;
	    internal string  CachePath;

	    internal string  AssetCachePath;
	    string  LibraryCachePath;
	    internal string  TmpPath;

    	public SettingsOld(Platform.Os os, string appFilesPath = "", string appCachePath = "") {
	        CreatePaths(os, appFilesPath, appCachePath);
	    }

	    private void CreatePaths(Platform.Os os, string appFilesPath, string appCachePath) {
		    try {
			    // On Android the caller's files and cache folders are used as given, and a tmp
			    // folder is created under the cache. On other systems TmpPath stays null.
			    if (os == Platform.Os.Android) {
				    LocalPath = appFilesPath;
				    CachePath = appCachePath;
				    settingsPath  = Path.Combine(appFilesPath, "settings");
				    LogPath = Path.Combine(LocalPath, "log");
				    TimingLogPath = Path.Combine(LogPath, "timing.json");
				    AssetCachePath = Path.Combine(CachePath, CACHE_ASSETS);
				    LibraryCachePath = Path.Combine(CachePath, CACHE_LIBRARY);
				    TmpPath = Path.Combine(CachePath, "tmp");
				    Directory.CreateDirectory(TmpPath);
			    }
			    else {
				    var documents = GetDocumentPath(os);
				    // Path.Combine with a single argument returns it unchanged, so this is the
				    // documents folder joined with the product name.
				    LocalPath         = Path.Combine(documents, Path.Combine(Product));
				    settingsPath  = Path.Combine(LocalPath, "settings");
				    CachePath         = Path.Combine(LocalPath, "cache");
				    LogPath           = Path.Combine(LocalPath, "log");
				    AssetCachePath    = Path.Combine(CachePath, CACHE_ASSETS);
				    LibraryCachePath  = Path.Combine(CachePath, CACHE_LIBRARY);
				    TimingLogPath     = Path.Combine(LogPath, "timing.json");
			    }

			    // CreateDirectory does nothing for folders that already exist.
			    Directory.CreateDirectory(settingsPath);
			    Directory.CreateDirectory(AssetCachePath);
			    Directory.CreateDirectory(LibraryCachePath);
			    Directory.CreateDirectory(LogPath);
		    }
		    catch (Exception e) {
			    // Any exception is logged and swallowed, which can leave some paths null or their
			    // folders not created.
			    Api.Logger.Log(e.Message);
		    }
	    }

	    /// <summary>
	    /// Returns null when there is no local path or the cache name matches neither constant.
	    /// Otherwise it joins the id and optional extension onto that cache folder: ("asset",
	    /// "abc", ".png") gives the asset cache folder plus "abc.png", and an empty id and
	    /// extension give the folder itself.
	    /// </summary>
	    public string GetCacheFile(string cache, string id, string ext = null)
        {
		    if (string.IsNullOrEmpty(LocalPath))
			    return null;

		    string dir = null;
		    if (cache == CACHE_LIBRARY)
                dir = LibraryCachePath;
            else if (cache == CACHE_ASSETS)
                dir = AssetCachePath;

		    if (string.IsNullOrEmpty(dir))
                return dir;

		    if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(ext))
                return dir;

		    if (!string.IsNullOrEmpty(ext))
			    id += ext;

		    return Path.Combine(dir, id);
	    }

	    private string GetDocumentPath(Platform.Os os) {
		    // iOS uses Library under the personal folder and Mac uses Library/Application Support
		    // there. Every other system uses the local application data folder.
		    if (os == Platform.Os.Ios)
			    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library");

		    if (os == Platform.Os.Mac)
			    return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library"), "Application Support");

		    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	    }
    }
}
