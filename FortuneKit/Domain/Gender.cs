namespace FortuneKit.Domain;

/// <summary>Birth gender of a reading subject.</summary>
public enum Gender { Male, Female, Unknown }
