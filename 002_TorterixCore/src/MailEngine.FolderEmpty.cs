/*
 * Gives each folder-cleanup item a unique key: local ones by their single cached id, remote ones
 * by server id.
 */
namespace Torterix.Core;

public sealed partial class MailEngine
{
    private static string ItemKey(FolderEmptyItem item) => item.Local ? "local:" + item.CachedIds.Single() : "remote:" + item.Remote;
}
