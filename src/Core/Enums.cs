/*
 * Lists the typing schemes, with Off as zero, and six tone kinds.
 */
namespace ZunKey.Core;

public enum InputMethod { Off = 0, Telex = 1, VNI = 2, VIQR = 3 }
public enum ToneType { Flat, Sac, Huyen, Hoi, Nga, Nang }
