namespace NasDesk;
/// <summary>Product identity derived from the one application assembly version.</summary>
public static class ProductInfo
{
    public const string Name = "NasBox", ExecutableName = "NasBox.exe";

    public static string Version { get; } = (typeof(ProductInfo).Assembly.GetName().Version ??
        throw new InvalidOperationException("Programversionen mangler i assemblymetadata."))
        .ToString(3);

    public static string UserAgent => Name + "/" + Version;
}
