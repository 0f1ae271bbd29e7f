namespace TalneTec.App;

/// <summary>The parent's PIN gate on a child's PC. Until the dialog is built it refuses.</summary>
public static class ParentGate
{
    public static bool Verify(IWin32Window owner, TrayContext ctx) => VerifyPin(owner, ctx, ctx.Child) != null;

    public static string? VerifyPin(IWin32Window owner, TrayContext ctx, ChildService? child) => null;
}
