namespace Shared.Contracts.DTOs;

/// <summary>
/// 创建文件分享链接响应
/// </summary>
public sealed record CreateFileShareLinkResponse
{
    /// <summary>
    /// 操作是否成功
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// 错误消息（如果失败）
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 创建的文件分享链接信息
    /// </summary>
    public FileShareLinkDto? Share { get; init; }

    /// <summary>
    /// 下载码
    /// </summary>
    public string? DownloadCode { get; init; }
}

/// <summary>
/// 验证文件分享码请求
/// </summary>
public sealed record FileShareCodeVerifyRequest
{
    /// <summary>
    /// 分享提供的下载码
    /// </summary>
    public string Code { get; init; } = string.Empty;
}

/// <summary>
/// 验证文件分享码响应
/// </summary>
public sealed record FileShareCodeVerifyResponse
{
    /// <summary>
    /// 验证是否通过
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// 文件分享链接DTO
/// </summary>
public sealed record FileShareLinkDto
{
    /// <summary>
    /// 分享链接ID
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// 关联的备份文件ID
    /// </summary>
    public Guid BackupFileId { get; init; }

    /// <summary>
    /// 分享令牌
    /// </summary>
    public string Token { get; init; } = string.Empty;

    /// <summary>
    /// 下载链接
    /// </summary>
    public string DownloadUrl { get; init; } = string.Empty;

    /// <summary>
    /// 文件名
    /// </summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// 关联文件在同步文件夹中的相对路径
    /// </summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>
    /// 关联的客户端ID
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>
    /// 是否需要输入下载码
    /// </summary>
    public bool RequireDownloadCode { get; init; }

    /// <summary>
    /// 下载码
    /// </summary>
    public string? DownloadCode { get; init; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// 过期时间
    /// </summary>
    public DateTime ExpiresAt { get; init; }

    /// <summary>
    /// 允许下载的最大次数
    /// </summary>
    public int? MaxDownloads { get; init; }

    /// <summary>
    /// 已成功下载次数
    /// </summary>
    public int SuccessfulDownloads { get; init; }

    /// <summary>
    /// 总请求次数
    /// </summary>
    public int TotalRequests { get; init; }

    /// <summary>
    /// 是否已撤销
    /// </summary>
    public bool IsRevoked { get; init; }

    /// <summary>
    /// 备注
    /// </summary>
    public string? Note { get; init; }

    public string Code { get; init; } = null!;
    public string? Name { get; init; }
    public string Mode { get; init; } = null!;
    public string? PublicUrl { get; init; }
    public bool Active { get; init; }
    /// <summary>
    /// Starts as "active" while Active starts false, so the two disagree unless both are set.
    /// </summary>
    public string Status { get; init; } = "active";
    public DateTime CreatedAtUtc { get; init; }
    public DateTime ExpiresAtUtc { get; init; }
    public DateTime? ClosedAtUtc { get; init; }
    /// <summary>
    /// A char's default is '\0', which is what callers see when the server does not set it.
    /// </summary>
    public char EntryType { get; init; }
    public long TotalSize { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = [];
    public bool ContainsSymlinks { get; init; }
    public long? MaxFileSizeBytes { get; init; }
    public int? BatchId { get; init; }
    /// <summary>
    /// Defaults to empty so callers can enumerate recipients without a null check.
    /// </summary>
    public IReadOnlyList<string> Recipients { get; init; } = [];
}

/// <summary>
/// 文件分享链接列表响应
/// </summary>
public sealed record FileShareLinksResponse
{
    /// <summary>
    /// 操作是否成功
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// 错误消息（如果失败）
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 文件分享链接列表
    /// </summary>
    public List<FileShareLinkDto> Shares { get; init; } = new();
}

/// <summary>
/// 延长文件分享链接有效期请求
/// </summary>
public sealed record ExtendFileShareLinkRequest
{
    /// <summary>
    /// 客户端标识（用于authorization）
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// 延长天数
    /// </summary>
    public int AdditionalDays { get; init; } = 7;
}

/// <summary>
/// 延长文件分享链接有效期响应
/// </summary>
public sealed record ExtendFileShareLinkResponse
{
    /// <summary>
    /// 操作是否成功
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// 错误消息（如果失败）
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 更新后的文件分享链接信息
    /// </summary>
    public FileShareLinkDto? Share { get; init; }
}
