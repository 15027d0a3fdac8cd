/*
 * The signed manifest's JSON, read with DataContractJsonSerializer like Feed's FeedData (Json.NET is
 * not referenced). UseSimpleDictionaryFormat lets "paks" and "files" be plain JSON objects keyed by
 * path. Absent keys stay null; FetchManifest decides which ones are required.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BrataRen.Update
{
    [DataContract]
    public sealed class Manifest
    {
        [DataMember(Name = "generated_at")] public string GeneratedAt;
        /// <summary>
        /// The launcher's own exe; replaced only through this entry, with its rename and restart.
        /// </summary>
        [DataMember(Name = "launcher")] public ManifestEntry Launcher;
        /// <summary>
        /// Keys relative to data_pak, e.g. "maps/a.pak".
        /// </summary>
        [DataMember(Name = "paks")] public Dictionary<string, ManifestEntry> Paks;
        /// <summary>
        /// Keys relative to the game folder, e.g. "Config/config.ini".
        /// </summary>
        [DataMember(Name = "files")] public Dictionary<string, ManifestEntry> Files;

        /// <summary>Lanca em JSON malformado; FetchManifest transforma isso em BadManifest.</summary>
        public static Manifest Parse(byte[] json)
        {
            var serializer = new DataContractJsonSerializer(typeof(Manifest),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var ms = new MemoryStream(json))
            {
                return (Manifest)serializer.ReadObject(ms);
            }
        }
    }

    [DataContract]
    public sealed class ManifestEntry
    {
        [DataMember(Name = "version")] public int Version;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "sha256")] public string Sha256;
        /// <summary>
        /// Absolute, or relative to the manifest's folder.
        /// </summary>
        [DataMember(Name = "url")] public string Url;
        /// <summary>
        /// replace, sync, if_missing or seed; Mode wins over Policy.
        /// </summary>
        [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "policy")] public string Policy;
    }
}
