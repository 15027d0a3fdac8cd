/*
 * Why an update run did not end Ok. None is the default, left on Ok and Canceled results;
 * Strings.Error turns every other kind, with UpdateResult.ErrorArgs, into the sentence shown.
 */
namespace BrataRen.Update
{
    public enum UpdateError
    {
        None,
        NoConnection,
        BadSignature,
        BadManifest,
        GameRunning,
        DiskFull,
        ConnectionLost,
        WriteFailed,
        FilesPending,
        Unexpected
    }
}
