namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

/// <summary>
/// Takes the place of the SDK's generated auto-initializer, which the project turns off
/// (WindowsAppSdkUndockedRegFreeWinRTInitialize): loads the self-contained Windows App Runtime
/// before any WinRT type is touched.
/// </summary>
internal static class AutoInitialize
{
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void AccessWindowsAppSDK() => NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
}
