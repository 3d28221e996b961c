/*
 * Builds a DirectoryEntry for a path, using the configured query path when none is given. The
 * configured credentials are used only when both user name and password are set, otherwise it
 * binds as the current account.
 */
using System.DirectoryServices;

namespace AdSyncService
{
  public static class AdUtility
  {
    public static DirectoryEntry DefaultDirectoryEntry(string path = "")
    {
      DirectoryEntry de = null;
      if (string.IsNullOrEmpty(path))
      {
        path = Configuration.SyncConfig.Current.Queries.Path;
      }
      
      if (!string.IsNullOrEmpty(Configuration.SyncConfig.Current.Queries.UserName) && 
        !string.IsNullOrEmpty(Configuration.SyncConfig.Current.Queries.Password))
      {
        de = new DirectoryEntry(path, Configuration.SyncConfig.Current.Queries.UserName, 
            Configuration.SyncConfig.Current.Queries.Password);
      }
      else
      {
        de = new DirectoryEntry(path);
      }

      return de;
    }
  }
}
