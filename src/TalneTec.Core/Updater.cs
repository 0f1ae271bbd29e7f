/*
 * Enumerates five update failure kinds, from bad format to unsupported OS.
 */
namespace TalneTec.Core;

public enum UpdateError { BadFormat, BadSignature, WrongChannel, UntrustedUrl, NotSupportedOs }
