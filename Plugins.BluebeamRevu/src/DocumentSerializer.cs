using System;
using System.IO;
using System.Linq;

/// <summary>
/// Reads Bluebeam Revu's recent-file cache.
/// </summary>
internal static class DocumentSerializer
{

    /// <summary>
    /// Reads all recent-file records from Revu's cache file.
    /// </summary>
    /// <param name="reader">A binary reader positioned at the start of the cache file.</param>
    /// <returns>The parsed recent-file rows.</returns>
    public static DocumentEntry[] ReadDocumentList(BinaryReader reader)
    {
        reader.ReadUInt32();
        reader.ReadInt64();
        var count = reader.ReadUInt32();

        return Enumerable.Range(1, (int)count).Select(_ =>
        {
            reader.ReadInt64();
            reader.ReadBoolean();

            return ReadDocument(reader);
        }).ToArray();
    }

    private static DocumentEntry ReadDocument(BinaryReader reader)
    {
        // The field order is part of Revu's cache layout, so keep this parser explicit.
        var folderPath = reader.ReadString();
        var fileName = reader.ReadString();
        var lastWriteUtc = new DateTime(reader.ReadInt64());
        var revision = reader.ReadInt32();
        var category = reader.ReadString();
        var subject = reader.ReadString().Trim();

        return new DocumentEntry(folderPath, fileName, lastWriteUtc, revision, category, subject);
    }

}
