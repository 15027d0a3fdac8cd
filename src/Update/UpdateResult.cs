/*
 * Plain field-only carriers that report update progress and the final outcome of an update.
 */
namespace BrataRen.Update
{
    public sealed class UpdateProgress
    {
        public UpdatePhase Phase;
        public string FileName;
        public long BytesDone;
        public long BytesTotal;
        public int RetryInSeconds;
    }

    public sealed class UpdateResult
    {
        public bool Ok;
        public bool Canceled;

        // true quando o launcher precisa reabrir depois de sair.
        public bool RestartLauncher;
        public UpdateError Error;
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it without a null
        /// check.
        /// </summary>
        public string[] ErrorArgs = new string[0];

        // Versao do conteudo efetivo (manifesto).
        public int ClientVersion;
    }
}
