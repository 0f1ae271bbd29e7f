/*
 * Declares ten desktop language values as an enum, with no behavior.
 */
namespace TalneTec.Core;

public enum DesktopLang { Vi, En, Zh, Es, PtBr, Fr, Ko, Id, ZhHant, Pl }
