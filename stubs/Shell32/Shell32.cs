// Stand-in for the Windows shell's COM automation interop (Shell32, "Shell Controls and Automation"):
// the Folder and FolderItem interfaces the application's font installation casts to. The shell
// object itself comes from the machine (Type.GetTypeFromProgID("Shell.Application")); where there
// is none, the caller's lookup fails and it reports the error.
namespace Shell32
{
	/// <summary>
	/// A shell folder: finds an item by file name and reads a detail column of an item (or the
	/// column's title, for a null item).
	/// </summary>
	public interface Folder
	{
		FolderItem ParseName(string name);

		string GetDetailsOf(object item, int column);
	}

	/// <summary>
	/// An item in a shell folder.
	/// </summary>
	public interface FolderItem
	{
	}
}
