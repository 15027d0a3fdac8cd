/*
 * What the updater is doing when it reports progress; Strings.Status turns each phase into the
 * status line.
 */
namespace BrataRen.Update
{
    public enum UpdatePhase
    {
        Connecting,
        UpdatingLauncher,
        Verifying,
        Downloading,
        Retrying,
        Done
    }
}
