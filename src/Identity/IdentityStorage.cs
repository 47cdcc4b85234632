using WelroRo.Client.Storage;

namespace WelroRo.Client.Identity;

/// <summary>Loads and saves the single identity row of a profile. There is exactly one identity
/// per profile; <see cref="ClientDatabase"/> owns the database itself.</summary>
public class IdentityStorage
{
    /// <summary>
    /// Every identity is saved under this one key.
    /// </summary>
    private const string Key = "me";

    private readonly DocCollection<UserIdentity> _docs;

    public IdentityStorage(ClientDatabase db)
        => _docs = new DocCollection<UserIdentity>(db, "identity", _ => Key);

    /// <summary>
    /// Returns null when the profile has no identity yet.
    /// </summary>
    public UserIdentity? Load()
        // A collection can hold more than one row under different keys; this one never writes
        // that, but never demand it holds exactly one - take the first if there is one.
        => _docs.Load().FirstOrDefault();

    /// <summary>The one row is this collection's single key - saving replaces it rather than
    /// piling a second row up beside the first.</summary>
    public void Save(UserIdentity identity) => _docs.Save([identity]);
}
