namespace PelriTo.Server.Services;

/// <summary>A file extension SelvaVel indexes, with how many files carry it.</summary>
public sealed record IndexedExtension(string Extension, int FileCount);
