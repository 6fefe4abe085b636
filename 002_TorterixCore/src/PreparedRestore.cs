/*
 * Holds a restore staged in a working directory with its review and accounts; Dispose deletes that
 * directory recursively if it exists.
 */
namespace Torterix.Core;

public sealed class PreparedRestore:IDisposable
{
    public required string Directory{get;init;}
    public required BackupReview Review{get;init;}
    public required List<MailAccount> Accounts{get;init;}
    public void Dispose()
    {
        if(System.IO.Directory.Exists(Directory))
            System.IO.Directory.Delete(Directory,true);
    }
}
