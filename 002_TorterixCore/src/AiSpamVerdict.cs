namespace Torterix.Core;

/// <summary>A message the user marked as spam or as ordinary mail, used to correct the local classifier.</summary>
public sealed record AiSpamTrainingExample(string Id, string Text, bool IsSpam);

/// <summary>The classifier's decision: Score is 0–100, Cues are the words that weighed most.</summary>
public sealed record AiSpamVerdict(bool IsSpam, double Score, string Summary, List<string> Cues);
