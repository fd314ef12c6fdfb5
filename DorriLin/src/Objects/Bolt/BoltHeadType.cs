/*
 * Options for bolt head style, hole shape and fit tightness.
 */
namespace DorriLin.Objects.Bolt
{
    public enum BoltHeadType { Hex, SocketCap, Button, Countersunk }
    public enum HoleType { None, Through, Counterbore, Countersink }
    public enum FitClass { Loose, Normal, Tight }
}
