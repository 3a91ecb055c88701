using System;

/// <summary>
/// Represents a parsed Revu recent-file cache row used to build ManicTime document metadata.
/// </summary>
/// <param name="folderPath">The directory containing the Revu document.</param>
/// <param name="fileName">The document file name, including extension.</param>
/// <param name="lastWriteUtc">The timestamp stored by Revu for the document.</param>
/// <param name="revision">The integer value stored by Revu for the document.</param>
/// <param name="category">The first trailing text value stored by Revu.</param>
/// <param name="subject">The last trailing text value stored by Revu, trimmed.</param>
internal class DocumentEntry(string folderPath, string fileName, DateTime lastWriteUtc, int revision, string category, string subject)
{

    public string FolderPath { get; } = folderPath;

    public string FileName { get; } = fileName;

    public DateTime LastWriteUtc { get; } = lastWriteUtc;

    public int Revision { get; } = revision;

    public string Category { get; } = category;

    public string Subject { get; } = subject;

}
