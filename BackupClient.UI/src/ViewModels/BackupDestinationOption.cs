using Shared.Contracts.Enums;

namespace BackupClient.UI.ViewModels;

/// <summary>One destination type offered in the server form, with its display text.</summary>
public sealed record BackupDestinationOption(BackupDestinationType Value, string DisplayName)
{
    public override string ToString() => DisplayName;
}
