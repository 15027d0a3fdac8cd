/*
 * The installed version of each manifest key, kept as a JSON object name -> version. GameUpdater
 * keeps one for the paks (data_pak\paks.state.json) and one for the other files
 * (launcher.state.json). Save writes atomically and lets write errors out, so SaveStates can turn
 * them into WriteFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace BrataRen.Update
{
    public sealed class InstallState
    {
        private readonly string _path;
        private readonly Dictionary<string, int> _versions;

        private InstallState(string path, Dictionary<string, int> versions)
        {
            _path = path;
            _versions = versions;
        }

        /// <summary>
        /// A missing file starts empty; an unreadable or malformed one starts empty and is logged,
        /// so everything is checked by hash again.
        /// </summary>
        public static InstallState Load(string path)
        {
            var versions = new Dictionary<string, int>();
            if (File.Exists(path))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        versions = (Dictionary<string, int>)Serializer().ReadObject(stream) ?? versions;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("state ilegivel, comecando vazio: " + path + " (" + ex.Message + ")");
                }
            }
            return new InstallState(path, versions);
        }

        /// <summary>0 quando nada foi gravado para o nome.</summary>
        public int Get(string name)
        {
            int version;
            return _versions.TryGetValue(name, out version) ? version : 0;
        }

        public void Set(string name, int version)
        {
            _versions[name] = version;
        }

        public void Save()
        {
            using (var ms = new MemoryStream())
            {
                Serializer().WriteObject(ms, _versions);
                FileOps.WriteAllBytesAtomically(_path, ms.ToArray());
            }
        }

        private static DataContractJsonSerializer Serializer()
        {
            return new DataContractJsonSerializer(typeof(Dictionary<string, int>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }
    }
}
