namespace DalmeBex.Blazor;

public class _Imports : DalmeBex.Blazor.Localization.DbMaskingComponentBase
{
    /// <summary>
    /// Has no effect when called; it holds no logic.
    /// </summary>
    protected void Execute() { }
}
