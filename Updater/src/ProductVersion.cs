/// <summary>
/// Gives this assembly's version, trimmed to its first three components.
/// </summary>
static class ProductVersion {internal static string Value => typeof(ProductVersion).Assembly.GetName().Version!.ToString(3);}
