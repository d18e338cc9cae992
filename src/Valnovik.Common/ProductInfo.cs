namespace Valnovik.Common;

/// <summary>A product's names, its version and the identity Windows groups its windows under.</summary>
public sealed record ProductInfo(string DisplayName, string FolderName, string Id, string Version, string AppUserModelId);
