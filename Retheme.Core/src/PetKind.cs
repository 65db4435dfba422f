namespace Retheme.Core;

/// <summary>The Mage companion's kind. Fire is the default; Earth is the golem.</summary>
public enum PetKind { Fire, Frost, Earth }
