using System;
using System.ComponentModel.DataAnnotations;

namespace TorreTix.Data.Entities
{
    /// <summary>
    /// One row per (local file × remote provider) pair. The primary key is
    /// the composition of LocalPath + ProviderId but we use a surrogate
    /// Id to sidestep SQLite composite-PK migration headaches.
    /// </summary>
    public class CloudSyncStateEntity
    {
        /// <summary>
        /// This is a surrogate key only. The attributes here declare no uniqueness for the
        /// LocalPath and ProviderId pair, so look up an existing row before adding one for the same
        /// pair. LastSyncedAt has no default, so a row that was never synced holds
        /// DateTime.MinValue, and LastKnownEtag starts empty.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>Absolute or vault-relative path to the local file.</summary>
        [MaxLength(512)]
        public string LocalPath { get; set; } = string.Empty;

        /// <summary>
        /// Which provider this state applies to, e.g. "dropbox", "onedrive",
        /// "blob". Kept as a string (not an enum) so new providers can be
        /// added without a schema migration.
        /// </summary>
        [MaxLength(32)]
        public string ProviderId { get; set; } = string.Empty;

        /// <summary>
        /// Remote path on the provider, e.g. "/MyVault/Notes/Chapter 1.md" for
        /// Dropbox or "https://…/container/myvault/chapter1.md" for Azure Blob.
        /// </summary>
        [MaxLength(1024)]
        public string RemotePath { get; set; } = string.Empty;

        /// <summary>Opaque ETag / rev the provider returned at last sync.</summary>
        [MaxLength(256)]
        public string LastKnownEtag { get; set; } = string.Empty;

        /// <summary>UTC timestamp of last successful sync, or default if never.</summary>
        public DateTime LastSyncedAt { get; set; }

        /// <summary>
        /// The local file's last-modified timestamp at the moment of last
        /// successful sync. Lets the engine detect "local changed since
        /// last sync" without opening every file.
        /// </summary>
        public DateTime LocalModifiedAtAtSync { get; set; }

        /// <summary>Byte length of the local file at last sync, for conflict detection.</summary>
        public long LastSyncedSize { get; set; }
    }
}
