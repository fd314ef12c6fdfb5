using System.Collections.Generic;

namespace DorriLin.Objects.Bolt
{
    /// <summary>
    /// Metric dimension lookups keyed by nominal thread diameter M. Only M6, 8, 10, 12, 14, 16, 20
    /// and 24 exist; any other size misses in every table.
    /// </summary>
    public static class IsoTables
    {
        /// <summary>
        /// s is the width across flats and m is the nut height.
        /// </summary>
        public struct HexNutDim { public double s, m; public HexNutDim(double S, double M) { s = S; m = M; } }
        /// <summary>
        /// id is the inner diameter, od the outer diameter and t the thickness.
        /// </summary>
        public struct WasherDim { public double id, od, t; public WasherDim(double ID, double OD, double T) { id = ID; od = OD; t = T; } }
        /// <summary>
        /// s is the width across flats and k is the head height.
        /// </summary>
        public struct HeadHexDim { public double s, k; public HeadHexDim(double S, double K) { s = S; k = K; } }
        /// <summary>
        /// d is the head diameter and k the head height. Socket caps and button heads share this
        /// struct.
        /// </summary>
        public struct HeadCylDim { public double d, k; public HeadCylDim(double D, double K) { d = D; k = K; } }
        /// <summary>
        /// d is the head diameter and h the countersink head height.
        /// </summary>
        public struct CskDim { public double d, h; public CskDim(double D, double H) { d = D; h = H; } }

        static readonly Dictionary<int, HexNutDim> _nuts = new Dictionary<int, HexNutDim>
        {
            { 6,  new HexNutDim( 10, 5.2) },
            { 8,  new HexNutDim( 13, 6.8) },
            { 10, new HexNutDim( 17, 8.4) },
            { 12, new HexNutDim( 19, 10.8) },
            { 14, new HexNutDim( 22, 12)  },
            { 16, new HexNutDim( 24, 13)  },
            { 20, new HexNutDim( 30, 16)  },
            { 24, new HexNutDim( 36, 19)  },
        };

        static readonly Dictionary<int, WasherDim> _washers = new Dictionary<int, WasherDim>
        {
            { 6,  new WasherDim(  6.6, 12.5, 1.6) },
            { 8,  new WasherDim(  9,   17,   1.6) },
            { 10, new WasherDim( 11,   21,   2  ) },
            { 12, new WasherDim( 13,   24,   2.5) },
            { 14, new WasherDim( 15,   28,   2.5) },
            { 16, new WasherDim( 17,   30,   3  ) },
            { 20, new WasherDim( 22,   37,   3  ) },
            { 24, new WasherDim( 26,   44,   4  ) },
        };

        static readonly Dictionary<int, HeadHexDim> _hexHeads = new Dictionary<int, HeadHexDim>
        {
            { 6,  new HeadHexDim( 10,  4   ) },
            { 8,  new HeadHexDim( 13,  5.3 ) },
            { 10, new HeadHexDim( 16,  6.4 ) },
            { 12, new HeadHexDim( 18,  7.5 ) },
            { 14, new HeadHexDim( 21,  8.8 ) },
            { 16, new HeadHexDim( 24, 10   ) },
            { 20, new HeadHexDim( 30, 12.5 ) },
            { 24, new HeadHexDim( 36, 15   ) },
        };

        static readonly Dictionary<int, HeadCylDim> _socketCaps = new Dictionary<int, HeadCylDim>
        {
            { 6,  new HeadCylDim( 10,  6 ) },
            { 8,  new HeadCylDim( 13,  8 ) },
            { 10, new HeadCylDim( 16, 10 ) },
            { 12, new HeadCylDim( 18, 12 ) },
            { 14, new HeadCylDim( 21, 14 ) },
            { 16, new HeadCylDim( 24, 16 ) },
            { 20, new HeadCylDim( 30, 20 ) },
            { 24, new HeadCylDim( 36, 24 ) },
        };

        static readonly Dictionary<int, HeadCylDim> _buttonHeads = new Dictionary<int, HeadCylDim>
        {
            { 6,  new HeadCylDim( 12, 3.6) },
            { 8,  new HeadCylDim( 16, 4.6) },
            { 10, new HeadCylDim( 20, 5.6) },
            { 12, new HeadCylDim( 24, 6.6) },
            { 14, new HeadCylDim( 28, 7.6) },
            { 16, new HeadCylDim( 32, 8.6) },
            { 20, new HeadCylDim( 40,10.6) },
            { 24, new HeadCylDim( 48,12.6) },
        };

        static readonly Dictionary<int, CskDim> _countersunks = new Dictionary<int, CskDim>
        {
            { 6,  new CskDim( 12, 3.5) },
            { 8,  new CskDim( 16, 4.3) },
            { 10, new CskDim( 20, 5.2) },
            { 12, new CskDim( 24, 6.1) },
            { 14, new CskDim( 28, 7) },
            { 16, new CskDim( 32, 8) },
            { 20, new CskDim( 40,10) },
            { 24, new CskDim( 48,12) },
        };

        public static bool TryGetNut(int M, out HexNutDim d)         => _nuts.TryGetValue(M, out d);
        public static bool TryGetWasher(int M, out WasherDim d)      => _washers.TryGetValue(M, out d);
        public static bool TryGetHexHead(int M, out HeadHexDim d)    => _hexHeads.TryGetValue(M, out d);
        public static bool TryGetSocketCap(int M, out HeadCylDim d)  => _socketCaps.TryGetValue(M, out d);
        public static bool TryGetButtonHead(int M, out HeadCylDim d) => _buttonHeads.TryGetValue(M, out d);
        public static bool TryGetCountersunk(int M, out CskDim d)    => _countersunks.TryGetValue(M, out d);

        /// <summary>
        /// Callers must supply a fallback for sizes not in the table, e.g. M5 returns the fallback,
        /// while M12 returns 2.5.
        /// </summary>
        public static double WasherThicknessOr(int M, double fallback) =>
            TryGetWasher(M, out var d) ? d.t : fallback;
        /// <summary>
        /// The fallback pair is returned unchanged for sizes not in the table; for example M10
        /// gives (16, 10).
        /// </summary>
        public static (double d, double k) SocketCapOr(int M, double fd, double fk)
        {
            if (TryGetSocketCap(M, out var s)) return (s.d, s.k);
            return (fd, fk);
        }
        /// <summary>
        /// For example M8 gives (16, 4.3). Any size not in the table returns the fallback pair
        /// unchanged.
        /// </summary>
        public static (double d, double h) CountersunkOr(int M, double fd, double fh)
        {
            if (TryGetCountersunk(M, out var c)) return (c.d, c.h);
            return (fd, fh);
        }
    }
}
