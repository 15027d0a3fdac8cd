/*
 * Remembers, for each manifest key, the length, last write time (UTC) and sha256 of the file the
 * last time it was read in full and matched, so VerifyAll can skip re-reading a file that has not
 * changed since. It only spares work: a cache that can't be read starts empty, and one that can't
 * be written is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BrataRen.Update
{
    public sealed class HashCache
    {
        private readonly string _path;
        /// <summary>
        /// Remember is called from VerifyAll's Parallel.ForEach, so every access takes this lock.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries;

        private HashCache(string path, Dictionary<string, Entry> entries)
        {
            _path = path;
            _entries = entries;
        }

        public static HashCache Load(string path)
        {
            var entries = new Dictionary<string, Entry>();
            if (File.Exists(path))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        entries = (Dictionary<string, Entry>)Serializer().ReadObject(stream) ?? entries;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("cache de hash ilegivel, comecando vazio (" + ex.Message + ")");
                }
            }
            return new HashCache(path, entries);
        }

        /// <summary>
        /// True only when name was remembered with the same length, the same last write time and
        /// that sha256.
        /// </summary>
        public bool ConfirmsUpToDate(string name, FileInfo info, string sha256)
        {
            lock (_entries)
            {
                Entry entry;
                return _entries.TryGetValue(name, out entry) && entry != null
                    && entry.Length == info.Length
                    && entry.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                    && entry.Sha256 == sha256;
            }
        }

        public void Remember(string name, FileInfo info, string sha256)
        {
            var entry = new Entry { Length = info.Length, LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks, Sha256 = sha256 };
            lock (_entries)
            {
                _entries[name] = entry;
            }
        }

        public void Save()
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    lock (_entries)
                    {
                        Serializer().WriteObject(ms, _entries);
                    }
                    FileOps.WriteAllBytesAtomically(_path, ms.ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is System.ComponentModel.Win32Exception)
            {
                Log.Write("nao consegui gravar o cache de hash: " + ex.Message);
            }
        }

        private static DataContractJsonSerializer Serializer()
        {
            return new DataContractJsonSerializer(typeof(Dictionary<string, Entry>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        [DataContract]
        private sealed class Entry
        {
            [DataMember(Name = "length")] public long Length;
            [DataMember(Name = "mtime")] public long LastWriteUtcTicks;
            [DataMember(Name = "sha256")] public string Sha256;
        }
    }
}
