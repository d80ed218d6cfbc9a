namespace RalroVia.Core.Signatures;

/// <summary>
/// Verdict on one signature. <see cref="ValidUnchecked"/>: the signed bytes are intact, but the
/// file was changed after signing, so the signature does not cover all of it.
/// </summary>
public enum SignatureStatus { Valid, ValidUntrusted, ValidUnchecked, DoesNotVerify, Invalid, Unsupported }
