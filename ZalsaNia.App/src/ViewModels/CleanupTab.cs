/*
 * Names the four cleanup tabs: junk, caches, artifacts and recycle bin.
 */
namespace ZalsaNia.App.ViewModels;

public enum CleanupTab { Junk, Caches, Artifacts, RecycleBin }
