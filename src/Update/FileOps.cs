/*
 * Replaces files on disk through MoveFileEx and computes lowercase hex SHA-256 digests.
 * WriteAllBytesAtomically writes to a sibling ".tmp" path and passes it to ReplaceAtomically, so
 * the destination holds either its old contents or the complete new ones. Sha256Hex hashes a file
 * in 1 MiB blocks, reporting each block's size, or hashes a byte array in one call; both format
 * the digest through ToHex.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BrataRen.Update
{
    public static class FileOps
    {
        /// <summary>
        /// REPLACE_EXISTING lets the move overwrite an existing target, and WRITE_THROUGH keeps the
        /// call from returning until the move has reached the disk.
        /// </summary>
        private const int MOVEFILE_REPLACE_EXISTING = 0x00000001;
        private const int MOVEFILE_WRITE_THROUGH = 0x00000008;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        // Move `source` sobre `target` de uma vez (troca atomica dentro do mesmo volume),
        // em vez do `File.Copy(overwrite: true)`, que deixaria o `target` pela metade
        // visivel para outros processos durante a copia.
        public static void ReplaceAtomically(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Without a copy-allowed flag, MoveFileEx fails across volumes instead of copying, so
            // source and target must be on the same volume. Failures are raised with the Win32
            // error code.
            if (!MoveFileEx(source, target, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Escreve em um arquivo `.tmp` irmao e troca no destino - assim uma leitura
        // concorrente (ou um crash no meio) nunca ve o arquivo truncado pela metade.
        public static void WriteAllBytesAtomically(string path, byte[] data)
        {
            // The temp file sits in the same directory as the target, so the move stays on one
            // volume.
            string temp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(temp, data);
            ReplaceAtomically(temp, path);
        }

        // `onBytesRead` recebe o tamanho de cada bloco - serve para narrar o hash "ao vivo"
        // na barra de progresso (em arquivos grandes leva segundos e a janela parece travada).
        public static string Sha256Hex(string path, Action<int> onBytesRead = null)
        {
            using (SHA256 sha = new SHA256Cng())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1048576, FileOptions.SequentialScan))
            {
                byte[] chunk = new byte[1048576];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    sha.TransformBlock(chunk, 0, read, null, 0);
                    if (onBytesRead != null) onBytesRead(read);
                }
                // A zero-length final block completes the digest after all the data has been fed
                // in; Hash is valid only after this call. An empty file yields the digest of zero
                // bytes.
                sha.TransformFinalBlock(chunk, 0, 0);
                return ToHex(sha.Hash);
            }
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = new SHA256Cng())
            {
                return ToHex(sha.ComputeHash(data));
            }
        }

        private static string ToHex(byte[] hash)
        {
            char[] hex = new char[hash.Length * 2];
            for (int i = 0; i < hash.Length; i++)
            {
                // The high nibble comes first, so byte 0x3a becomes "3a", and a 32-byte hash
                // becomes 64 characters.
                hex[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                hex[i * 2 + 1] = "0123456789abcdef"[hash[i] & 0xF];
            }
            return new string(hex);
        }
    }
}
