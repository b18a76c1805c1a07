/*
 * Encrypted backup of the SQLite database. A consistent copy is taken with SQLite's online backup,
 * encrypted with AES-256-GCM under a key derived (PBKDF2-SHA256, random salt per file) from the
 * passphrase of the backup format, and written as: magic | version | salt | nonce | tag | data.
 * The header is authenticated too, so a damaged or foreign file fails before anything is restored.
 */
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Application.Operations;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Security;

/// <summary>バックアップファイルの形式：先頭の識別子と、鍵を導く合言葉。</summary>
public sealed record BackupFormat(string Magic, string Passphrase);

public sealed class EncryptedBackupService : IApplicationBackupService
{
    /// <summary>
    /// Sizes are in bytes; the 32-byte key makes this AES-256, and the version byte must match
    /// exactly on restore.
    /// </summary>
    private const byte Version = 1;
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32, Iterations = 200_000;
    private readonly string _databasePath;
    private readonly BackupFormat _format;

    public EncryptedBackupService(string databasePath, BackupFormat format)
    {
        _databasePath = databasePath;
        _format = format;
    }

    public async Task<BackupResult> CreateBackupAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_databasePath))
        {
            throw new FileNotFoundException("バックアップするデータベースがありません。", _databasePath);
        }

        var temp = TempPath();
        byte[] plain;
        try
        {
            // Both connections are disposed before the temp file is read, so the snapshot is
            // complete; finally removes the temp file even when the copy or the read fails.
            using (var source = Open(_databasePath, SqliteOpenMode.ReadOnly))
            using (var copy = Open(temp, SqliteOpenMode.ReadWriteCreate))
            {
                source.BackupDatabase(copy);
            }

            plain = await File.ReadAllBytesAsync(temp, cancellationToken);
        }
        finally
        {
            File.Delete(temp);
        }

        var magic = Encoding.UTF8.GetBytes(_format.Magic);
        // Example: a 4-byte magic gives a 4 + 1 + 16 + 12 = 33-byte header, and the file is 33 +
        // 16 (tag) + database bytes long.
        var header = new byte[magic.Length + 1 + SaltSize + NonceSize];
        magic.CopyTo(header, 0);
        header[magic.Length] = Version;
        // One fill supplies both salt and nonce, which are sliced from the header, so each file
        // gets fresh random values for both.
        RandomNumberGenerator.Fill(header.AsSpan(magic.Length + 1));
        var salt = header.AsSpan(magic.Length + 1, SaltSize);
        var nonce = header.AsSpan(magic.Length + 1 + SaltSize, NonceSize);
        var output = new byte[header.Length + TagSize + plain.Length];
        header.CopyTo(output, 0);
        using (var aes = new AesGcm(DeriveKey(salt), TagSize))
        {
            // The ciphertext has the plaintext's length and goes after the tag slot; the tag fills
            // the 16 bytes between header and data.
            aes.Encrypt(nonce, plain, output.AsSpan(header.Length + TagSize), output.AsSpan(header.Length, TagSize), header);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        // The check covers a root path, for which GetDirectoryName returns null.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllBytesAsync(destinationPath, output, cancellationToken);
        return new BackupResult(destinationPath, output.Length);
    }

    public async Task RestoreBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        var data = await File.ReadAllBytesAsync(backupPath, cancellationToken);
        var magic = Encoding.UTF8.GetBytes(_format.Magic);
        var headerLength = magic.Length + 1 + SaltSize + NonceSize;
        // The length check runs first so every slice below stays inside the data.
        if (data.Length < headerLength + TagSize || !data.AsSpan(0, magic.Length).SequenceEqual(magic) || data[magic.Length] != Version)
        {
            throw new InvalidDataException("このファイルは本ソフトのバックアップではありません。");
        }

        var header = data.AsSpan(0, headerLength);
        var plain = new byte[data.Length - headerLength - TagSize];
        try
        {
            using var aes = new AesGcm(DeriveKey(header.Slice(magic.Length + 1, SaltSize)), TagSize);
            aes.Decrypt(header.Slice(magic.Length + 1 + SaltSize, NonceSize), data.AsSpan(headerLength + TagSize), data.AsSpan(headerLength, TagSize), plain, header);
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException("バックアップファイルが壊れているか、別の鍵で作られています。");
        }

        var temp = TempPath();
        try
        {
            // The decrypted database is written and checked in a temp file first; the live
            // database is opened only after the check passes.
            await File.WriteAllBytesAsync(temp, plain, cancellationToken);
            using var restored = Open(temp, SqliteOpenMode.ReadWrite);
            string check;
            try
            {
                using var command = restored.CreateCommand();
                command.CommandText = "PRAGMA integrity_check";
                // integrity_check returns the single row ok for a sound database; any other text,
                // a null result or an SqliteException for bytes that are not a database counts as
                // failure.
                check = command.ExecuteScalar() as string ?? "";
            }
            catch (SqliteException)
            {
                check = "";
            }

            if (check != "ok")
            {
                throw new InvalidDataException("バックアップの中身がデータベースとして読めません。");
            }

            // BackupDatabase replaces the target's whole content with the checked copy;
            // ReadWriteCreate also recreates a missing database file.
            using var target = Open(_databasePath, SqliteOpenMode.ReadWriteCreate);
            restored.BackupDatabase(target);
        }
        finally
        {
            // The using declarations end with the try block, so the connection is closed before
            // the temp file is deleted.
            File.Delete(temp);
        }
    }

    /// <summary>
    /// All iterations run on every create and restore; the same passphrase and stored salt give the
    /// same key, which is how restore recovers it.
    /// </summary>
    private byte[] DeriveKey(ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(_format.Passphrase), salt, Iterations, HashAlgorithmName.SHA256, KeySize);

    private static string TempPath() => Path.Combine(Path.GetTempPath(), $"fk-backup-{Guid.NewGuid():N}.db");

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Pooling is off so disposing a connection closes the file handle; a pooled handle could
        // keep the temp file open and block its deletion.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }
}
