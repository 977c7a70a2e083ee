namespace Galberio.Core.Model;

/// <summary>The ranked formats: Base and Middle cap base stat totals, Open does not.</summary>
public enum FormatId { Base, Middle, Open }
