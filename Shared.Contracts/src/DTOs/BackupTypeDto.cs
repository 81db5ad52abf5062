/*
 * Backup kinds for transfer objects, with fixed numeric values 0 to 3.
 */
using Shared.Contracts.Enums;

namespace Shared.Contracts.DTOs;

public enum BackupTypeDto
{
    Full = 0,
    Incremental = 1,
    SqlDatabase = 2,
    ZipArchive = 3
}
