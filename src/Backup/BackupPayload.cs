using System.Text.Json.Serialization;
using WelroRo.Client.Attachments;
using WelroRo.Client.Contacts;
using WelroRo.Client.History;
using WelroRo.Client.Groups;

namespace WelroRo.Client.Backup
{
    /// <summary>The full profile recovery document encrypted into a backup file.</summary>
    public class BackupPayload
    {
        /// <summary>Version of the backup format — bumped only when the schema changes.</summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "2";

        /// <summary>UTC timestamp when the backup was created.</summary>
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Profile fields (nickname, description, photo) — not reconstructible from the key pair alone.</summary>
        [JsonPropertyName("profile")]
        public BackupProfile Profile { get; set; } = null!;

        /// <summary>All confirmed contacts.</summary>
        [JsonPropertyName("contacts")]
        public List<Contact> Contacts { get; set; } = new();

        /// <summary>Alias mappings.</summary>
        [JsonPropertyName("aliases")]
        public Dictionary<string, string> Aliases { get; set; } = new();

        /// <summary>Conversation history keyed by contact discovery ID.</summary>
        [JsonPropertyName("history")]
        public Dictionary<string, List<HistoryEntry>> History { get; set; } = new();

        /// <summary>Attachment records.</summary>
        [JsonPropertyName("attachments")]
        public List<BackupAttachment> Attachments { get; set; } = new();

        /// <summary>Group records (see <see cref="GroupRecord"/>).</summary>
        [JsonPropertyName("groups")]
        public List<GroupRecord> Groups { get; set; } = new();

        /// <summary>Revocation pins this profile has already applied.</summary>
        [JsonPropertyName("revocation_pins")]
        public List<BackupPin> RevocationPins { get; set; } = new();
    }

    /// <summary>One revocation pin: an id and its public key.</summary>
    public class BackupPin
    {
        /// <summary>
        /// Id of the pinned identity the revocation applies to.
        /// </summary>
        [JsonPropertyName("id")]
        public required string Id { get; set; }

        /// <summary>The pinned public key.</summary>
        [JsonPropertyName("key")]
        public required string Key { get; set; }
    }

    /// <summary>Profile fields in a backup payload.</summary>
    public class BackupProfile
    {
        /// <summary>
        /// Profile fields are nullable, since a profile may lack any of them.
        /// </summary>
        [JsonPropertyName("nickname")]
        public string? Nickname { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("photo")]
        public string? Photo { get; set; }
    }

    /// <summary>One attachment in a backup payload.</summary>
    public class BackupAttachment
    {
        /// <summary>
        /// The attachment metadata itself. The file bytes are not embedded here.
        /// </summary>
        [JsonPropertyName("record")]
        public required AttachmentRecord Record { get; set; }

        /// <summary>FileEntry JSON, or null if none is stored.</summary>
        [JsonPropertyName("file_entry")]
        public string? FileEntry { get; set; }
    }
}
