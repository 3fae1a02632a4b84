/*
 * Holds a candidate cluster size and start together with how many files that layout matched, and
 * gives it value equality and an ordering. Sorting a list of candidates with CompareTo puts the
 * one with the most matches first, breaking ties by larger size and then smaller start.
 */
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
		// All three fields must match, so two candidates with the same size and start but
		// different match counts are not equal.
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
		uint ownFiles = numberOfMatchingFiles;
		uint otherFiles = other.numberOfMatchingFiles;
		if (ownFiles != otherFiles)
		{
			uint otherFilesCopy = otherFiles;
			// The comparison is reversed to sort in descending order, so with own 5 and other 3,
			// 3.CompareTo(5) is negative and this candidate comes first.
			int result = otherFilesCopy.CompareTo(ownFiles);
			GC.KeepAlive(this);
			return result;
		}
		uint ownSize = size;
		uint otherSize = other.size;
		if (ownSize != otherSize)
		{
			uint otherSizeCopy = otherSize;
			int result = otherSizeCopy.CompareTo(ownSize);
			GC.KeepAlive(this);
			return result;
		}
		uint ownStart = start;
		// Start is the only field compared in ascending order.
		return ownStart.CompareTo(other.start);
	}
};
