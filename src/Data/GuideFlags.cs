namespace CarbunclePartner.Data;

/// <summary>
/// Condition flags of a guide entry.
/// </summary>
public readonly record struct GuideFlags(int Time, int Weather, int Special, int Level, bool Collectable, bool Ocean);
