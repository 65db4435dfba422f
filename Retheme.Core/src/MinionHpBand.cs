namespace Retheme.Core;

/// <summary>A minion health bar's colour band (see HudModel.MinionBand).</summary>
public enum MinionHpBand { Healthy, Hurt, Critical }
