/*
 * Defines the backup contract and two use cases that pass each call, with its cancellation token,
 * straight to the one IApplicationBackupService they are given. CreateBackupUseCase returns the
 * service's BackupResult as is. RestoreBackupUseCase returns the service's task unchanged, so any
 * exception it raises, such as InvalidDataException for a rejected file, reaches the caller
 * untouched.
 */
namespace FortuneKit.Application.Operations;

/// <summary>書き出したバックアップファイルとその大きさ。</summary>
public sealed record BackupResult(string OutputPath, long BytesWritten);

/// <summary>アプリのデータ（顧客・鑑定履歴・予約）のバックアップと復元。</summary>
public interface IApplicationBackupService
{
    Task<BackupResult> CreateBackupAsync(string destinationPath, CancellationToken cancellationToken = default);

    /// <summary>壊れた・別物のファイルは <see cref="InvalidDataException"/> で拒み、データには触れない。</summary>
    Task RestoreBackupAsync(string backupPath, CancellationToken cancellationToken = default);
}

public sealed class CreateBackupUseCase
{
    private readonly IApplicationBackupService _backup;

    public CreateBackupUseCase(IApplicationBackupService backup) => _backup = backup;

    public Task<BackupResult> ExecuteAsync(string destinationPath, CancellationToken cancellationToken = default) =>
        _backup.CreateBackupAsync(destinationPath, cancellationToken);
}

public sealed class RestoreBackupUseCase
{
    private readonly IApplicationBackupService _backup;

    public RestoreBackupUseCase(IApplicationBackupService backup) => _backup = backup;

    public Task ExecuteAsync(string backupPath, CancellationToken cancellationToken = default) =>
        _backup.RestoreBackupAsync(backupPath, cancellationToken);
}
