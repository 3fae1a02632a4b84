/*
 * Pairs a path with a backup range, both set by the constructor.
 */
namespace NortaRo;

internal class BackupAgrument
{
	internal string path;

	internal RangeBackup range;

	internal BackupAgrument(string path, RangeBackup range)
	{
		this.path = path;
		this.range = range;
	}
}
