/*
 * Holds the results of an iOS scan: metadata for each file group and four folders for the
 * remaining files.
 */
using System.Collections.Generic;

namespace NortaRo;

internal class IOSMetaObject
{
	private IOSFolder files;

	private FolderObjectSort sortDescriptor;

	private long selected;
}

internal class IOSScanRezult : ScannerRezult
{
	/// <summary>
	/// Holds at most one metadata entry per file group type.
	/// </summary>
	public readonly Dictionary<FileGroupType, IOSMetaObject> metaObjects = new Dictionary<FileGroupType, IOSMetaObject>();

	public IOSFolder otherFiles;

	public IOSFolder otherStructuredAll;

	public IOSFolder otherPlain;

	public IOSFolder otherStructured;
}
