namespace WelroRo.Client.Storage;

/// <summary>
/// The database key as cleartext in <c>dbkey.bin</c> inside the profile directory.
/// </summary>
public sealed class PlainFileKeyCache : IKeyCache
{
	private readonly string _dir;

	private readonly string _path;

	public PlainFileKeyCache(string profileDir)
	{
		_dir = profileDir;
		_path = Path.Combine(_dir, "dbkey.bin");
	}

	/// <summary>
	/// A missing file gives null. An empty file gives an empty array, not null.
	/// </summary>
	public byte[]? Load() => File.Exists(_path) ? File.ReadAllBytes(_path) : null;

	public void Store(byte[] key)
	{
		Directory.CreateDirectory(_dir);
		// The key is written as raw bytes with no encryption and replaces any earlier file; the
		// file is readable by its owner only, as the key opens the whole database. A new file is
		// created so, and one an earlier build left readable by others is narrowed before the key
		// goes in.
		var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
		if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
		using var file = new FileStream(_path, options);
		if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file.SafeFileHandle, options.UnixCreateMode!.Value);
		file.Write(key);
	}
}
