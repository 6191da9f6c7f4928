#pragma warning disable
#pragma warning disable 1591

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.0.26.31022")]
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "0.6.0.0";
    internal const string AssemblyFileVersion = "0.6.49.2021";
    internal const string AssemblyInformationalVersion = "0.6.49+e507642396";
    internal const string AssemblyName = "PInvoke.Windows.Core";
    internal const string AssemblyTitle = "PInvoke.Windows.Core";
    internal const string AssemblyConfiguration = "Release";

    internal const string GitCommitId = "e50764239611c06f694a3653c43c1da45140a2f2";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637275997170000000L, System.DateTimeKind.Utc);
    internal const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100192578b5fee23e7d3f6a1b37bf9dd63d8acb2518a2bf9b7a6bbf42e0aebd685a3333b49f4e3611b31b13142cd1499f9336ed4b5de9d10b01d20dc05905dea0173d3b33c4ca71cd76108336a0fcd589169f46c03a8b65b3b8f66f70c1aa0b0451053c5c767d63e1aacb30c9aeebd83f306efff33c730998d17267bc100c88caac";
    internal const string PublicKeyToken = "9e300f9f87f04a7a";

    internal const string RootNamespace = "PInvoke";
}
