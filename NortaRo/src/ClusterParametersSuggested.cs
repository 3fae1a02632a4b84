using System;

/// <summary>
/// A candidate cluster layout, ranked by how many files it matches.
/// </summary>
public class ClusterParametersSuggested : IEquatable<ClusterParametersSuggested>, IComparable<ClusterParametersSuggested>
{
	public uint size;
	public uint start;
	public uint numberOfMatchingFiles;
	public ClusterParametersSuggested(uint _size, uint _start, uint _files)
	{
        size = 0;
        start = 0;
        numberOfMatchingFiles = 0;
        size = _size;
		start = _start;
		numberOfMatchingFiles = _files;
	}
	public virtual bool Equals(ClusterParametersSuggested other)
	{
		if (other == null)
		{
			return false;
		}
		if (size == other.size && start == other.start && numberOfMatchingFiles == other.numberOfMatchingFiles)
		{
			return true;
		}
		return false;
	}
	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		ClusterParametersSuggested clusterParametersSuggested = obj as ClusterParametersSuggested;
		if (clusterParametersSuggested == null)
		{
			return false;
		}
		return Equals(clusterParametersSuggested);
	}
	/// <summary>
	/// Sorts by more matching files first, then larger size, then smaller start; null sorts first.
	/// </summary>
	public virtual int CompareTo(ClusterParametersSuggested other)
	{
		if (other == null)
		{
			return 1;
		}
		uint num = numberOfMatchingFiles;
		uint num2 = other.numberOfMatchingFiles;
		if (num != num2)
		{
			uint num3 = num2;
			int result = num3.CompareTo(num);
			GC.KeepAlive(this);
			return result;
		}
		uint num4 = size;
		uint num5 = other.size;
		if (num4 != num5)
		{
			uint num6 = num5;
			int result2 = num6.CompareTo(num4);
			GC.KeepAlive(this);
			return result2;
		}
		uint num7 = start;
		return num7.CompareTo(other.start);
	}
};
