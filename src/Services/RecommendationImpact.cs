namespace AldaLor.Services;

/// <summary>How much a recommendation helps. Declared biggest first: the list is sorted by it.</summary>
internal enum RecommendationImpact { High, Medium, Low }
