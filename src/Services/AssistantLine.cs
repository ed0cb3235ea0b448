namespace AldaLor.Services;

/// <summary>How the mascot looks while it says a line.</summary>
internal enum AssistantMood { Normal, Happy, Alert }

/// <summary>One thing the assistant says, with an optional button that opens a page by its class name.</summary>
internal sealed record AssistantLine(Text Message, AssistantMood Mood = AssistantMood.Normal, Text? ActionLabel = null, string? ActionPage = null);
