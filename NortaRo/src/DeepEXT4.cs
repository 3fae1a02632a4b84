/*
 * Holds native pointers to an EXT4 scanner and a disk reader, along with a partition offset and
 * sector size. The constructor zeroes them all, and both Dispose paths run pzt before the base
 * Dispose.
 */
using Claunia.PropertyList;
using NortaRo.Extensions;

namespace NortaRo
{
  internal partial class DeepEXT4 : DeepAbstract
  {
    public unsafe Ext4DeepScanner *ext4Scanner;
    private ulong partOffset;
    private ulong sectorSize;
    private unsafe TskDiskReader *rd;

    public unsafe DeepEXT4(DeepScanner scanner, ulong block)
      : base(scanner, block)
    {
      // The flag becomes true only when every assignment completes. If an exception escapes the
      // try, the finally block disposes the partly built object.
      bool flag = false;
      try
      {
        this.ext4Scanner = (Ext4DeepScanner *) null;
        this.rd = (TskDiskReader *) null;
        this.sectorSize = 0UL;
        this.partOffset = 0UL;
        flag = true;
      }
      finally
      {
        if (!flag)
          this.Dispose(true);
      }
    }

    /// <summary>
    /// Both branches differ only in the flag forwarded. The try/finally makes the base Dispose run
    /// even if pzt throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          this.pzt();
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
      {
        try
        {
          this.pzt();
        }
        finally
        {
          base.Dispose(false);
        }
      }
    }

  }
}
