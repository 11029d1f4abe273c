namespace Vallevan.Core.DiskMap;

/// <summary>What a native stat gives for one directory entry; (Device, Inode) tells hard links apart.</summary>
public readonly record struct DiskFileStat(long Length, DateTime LastWriteUtc, uint LinkCount, long Device, long Inode);
