using System.Diagnostics.CodeAnalysis;

namespace Storage.Dynamic.Volumes
{
  /// <summary>
  /// Abstract class Volume, implements the basic function for a volume
  /// </summary>
  public abstract class Volume
  {
    /// <summary>
    /// These fields are not read by any member here; Size and BytesPerSector come from subclasses.
    /// </summary>
    long m_firstSector;
    long m_size;
    /// <summary>
    /// Initialize a volume object
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected Volume()
    {
    }
    /// <summary>
    /// Check if the volume is read-only
    /// </summary>
    /// <value>True if the volume is readonly, False otherwise</value>
    public virtual bool IsReadOnly
    {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get
      {
        // Volumes can be written to unless a subclass overrides this.
        return false;
      }
    }
    /// <summary>
    /// Get the number of bytes per sector
    /// </summary>
    /// <value>The number of bytes per sector</value>
    public abstract int BytesPerSector
    {
      get;
    }
    /// <summary>
    /// Gets the total number of logical sectors
    /// </summary>
    /// <value>Total logical sectors of the volume</value>
    public long TotalSectors
    {
      // Integer division drops any partial sector: 1,000,000 bytes at 512 per sector gives 1953
      // sectors. A BytesPerSector of zero throws.
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
      get { return Size / BytesPerSector; }
    }
    /// <summary>
    /// Size of the volume
    /// </summary>
    /// <value>Size of the volume in stream</value>
    public abstract long Size
    {
      get;
    }
  }
}
