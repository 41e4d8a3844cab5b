/*
 * Writes text as UTF-8 without a byte-order mark, and writes JSON by first writing a uniquely
 * named temporary file next to the target and then replacing or moving it over the target, rather
 * than writing the target in place. The internal overloads bind the injected file-system delegates
 * to File and Directory, and the core method uses only those delegates. Temporary and backup files
 * are deleted in a finally block, and errors during that deletion are swallowed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ResourceRadar.Security;

internal static class AtomicJsonFileWriter
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    internal static void WriteAllTextUtf8(string path, string contents)
    {
        // Overwrites any existing file at path.
        File.WriteAllText(path, contents, Utf8NoBom);
    }

    internal static void WriteAllTextUtf8Atomic(string filePath, string contents)
    {
        WriteAllTextUtf8Atomic(
            filePath,
            contents,
            File.Exists,
            path => Directory.CreateDirectory(path),
            WriteAllTextUtf8,
            (sourcePath, destinationPath, backupPath) => File.Replace(sourcePath, destinationPath, backupPath, ignoreMetadataErrors: true),
            File.Move,
            File.Delete);
    }

    /// <summary>
    /// Always returns true when it returns at all, because failures surface as exceptions rather
    /// than false.
    /// </summary>
    internal static bool TryWrite(string filePath, JsonNode root, JsonSerializerOptions serializerOptions)
    {
        return TryWrite(
            filePath,
            root,
            serializerOptions,
            File.Exists,
            path => Directory.CreateDirectory(path),
            WriteAllTextUtf8,
            (sourcePath, destinationPath, backupPath) => File.Replace(
                sourcePath,
                destinationPath,
                backupPath,
                ignoreMetadataErrors: true),
            File.Move,
            File.Delete);
    }

    internal static bool TryWrite(
        string filePath,
        JsonNode root,
        JsonSerializerOptions serializerOptions,
        Func<string, bool> fileExists,
        Action<string> createDirectory,
        Action<string, string> writeAllText,
        Action<string, string, string> replaceFile,
        Action<string, string> moveFile,
        Action<string> deleteFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(serializerOptions);
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(createDirectory);
        ArgumentNullException.ThrowIfNull(writeAllText);
        ArgumentNullException.ThrowIfNull(replaceFile);
        ArgumentNullException.ThrowIfNull(moveFile);
        ArgumentNullException.ThrowIfNull(deleteFile);

        // Serialization happens before any file-system call, so a serialization error leaves the
        // disk untouched.
        var json = root.ToJsonString(serializerOptions);
        WriteAllTextUtf8Atomic(filePath, json, fileExists, createDirectory, writeAllText, replaceFile, moveFile, deleteFile);
        return true;
    }

    private static void WriteAllTextUtf8Atomic(
        string filePath,
        string contents,
        Func<string, bool> fileExists,
        Action<string> createDirectory,
        Action<string, string> writeAllText,
        Action<string, string, string> replaceFile,
        Action<string, string> moveFile,
        Action<string> deleteFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(contents);
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(createDirectory);
        ArgumentNullException.ThrowIfNull(writeAllText);
        ArgumentNullException.ThrowIfNull(replaceFile);
        ArgumentNullException.ThrowIfNull(moveFile);
        ArgumentNullException.ThrowIfNull(deleteFile);

        var directoryPath = Path.GetDirectoryName(filePath);
        // A bare name such as "settings.json" gives an empty directory, and a root path gives
        // null, so both are rejected.
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            throw new InvalidOperationException("Target file path must include a directory.");
        }

        // Ensures the directory exists before the temporary file is written there.
        createDirectory(directoryPath);

        var fileName = Path.GetFileName(filePath);
        // For "config.json" this gives "config.json.<32 hex digits>.tmp". Keeping the file in the
        // same directory keeps the replace or move on one volume.
        var temporaryPath = Path.Combine(directoryPath, $"{fileName}.{Guid.NewGuid():N}.tmp");
        // File.Replace saves the old contents under this name, and the finally block deletes it,
        // so no backup is kept.
        var backupPath = Path.Combine(directoryPath, $"{fileName}.{Guid.NewGuid():N}.bak");

        try
        {
            writeAllText(temporaryPath, contents);
            // An existing target is swapped with Replace; a missing one receives the temporary
            // file by Move.
            if (fileExists(filePath))
            {
                replaceFile(temporaryPath, filePath, backupPath);
                return;
            }

            try
            {
                moveFile(temporaryPath, filePath);
            }
            catch (IOException) when (fileExists(filePath))
            {
                // A concurrent writer can create the target after the initial existence check.
                replaceFile(temporaryPath, filePath, backupPath);
            }
        }
        finally
        {
            // After a successful replace or move the temporary file is already gone, so deleting
            // it is expected to be harmless.
            TryDeleteFile(temporaryPath, deleteFile);
            TryDeleteFile(backupPath, deleteFile);
        }
    }

    /// <summary>
    /// Swallowing IOException and UnauthorizedAccessException keeps cleanup from failing a
    /// completed write or hiding the exception that is propagating from the try block.
    /// </summary>
    private static void TryDeleteFile(string path, Action<string> deleteFile)
    {
        try
        {
            deleteFile(path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
