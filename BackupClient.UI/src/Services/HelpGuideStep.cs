namespace BackupClient.UI.Services;

/// <summary>One step of a help guide: a short title and its explanation, shown under the video.</summary>
public sealed record HelpGuideStep(string Title, string Body);
