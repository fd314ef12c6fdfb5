/*
 * Collects bolt placement settings in an Eto dialog and turns them into Rhino block definitions
 * and block instances for a bolt, its washers and its nut. The dialog loads its controls from a
 * BoltingParams and, on OK, builds a new one whose Length is rounded up to a multiple of 10 mm.
 * BoltModeler looks up a block definition by a name derived from the parameters and builds it only
 * when none exists, so equal sizes share one definition. It then places instances relative to a
 * face plane and a stack thickness. GeoUtil supplies the hexagon and extrusion helpers used for
 * hex heads and nuts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DorriLin.Objects.Bolt
{
    // -------------------------------
    // Param sınıfı (İngilizce özellikler)
    // -------------------------------
    public class BoltingParams
    {
        public BoltHeadType HeadType = BoltHeadType.Hex;
        public string DiameterText = "M12";
        /// <summary>
        /// Shaft length in mm; the shaft is modelled along -Z from the head's base, and the dialog
        /// rounds this value up to a multiple of 10.
        /// </summary>
        public double Length = 50.0;

        public bool IncludeNut = true;
        /// <summary>
        /// Washer count: 1 places only the washer under the head, and 2 also places one on the far
        /// side of the stack; the dialog clamps the value to 0..2.
        /// </summary>
        public int WasherCount = 2;

        public HoleType HoleType = HoleType.Through;
        public FitClass Fit = FitClass.Normal;

        public bool UpdateHole = true;

        /// <summary>STEP'te seçtiğiniz "M12" → 12 sayısı.</summary>
        public int Nominal
        {
            get
            {
                // Reads the first run of digits after any leading non-digits, so "M12" and
                // "M12x1.5" both give 12. Empty text, text with no digits, or a value of 0 falls
                // back to 12.
                if (string.IsNullOrWhiteSpace(DiameterText)) return 12;
                int i = 0, num = 0;
                while (i < DiameterText.Length && !char.IsDigit(DiameterText[i])) i++;
                for (; i < DiameterText.Length && char.IsDigit(DiameterText[i]); i++)
                    num = num * 10 + (DiameterText[i] - '0');
                return num > 0 ? num : 12;
            }
        }
    }

    // -------------------------------
    // Eto Dialog (STEP arayüzü, EN UI)
    // -------------------------------
    internal class BoltPlaceDialog : Dialog<BoltingParams>
    {
        /// <summary>
        /// The order of items in each dropdown must match the matching enum's values, because
        /// selections are cast straight to and from the enums.
        /// </summary>
        readonly DropDown ddHead, ddDia, ddWash, ddHole, ddFit;
        readonly NumericUpDown numLen;
        readonly CheckBox cbNut, cbUpd;

        /// <summary>
        /// Set on OK to the values read back from the controls, or to null on Cancel.
        /// </summary>
        BoltingParams _result;

        /// <summary>
        /// Starts from default parameters: Hex head, M12, 50 mm, nut and two washers.
        /// </summary>
        public BoltPlaceDialog() : this(new BoltingParams()) { }
        // 10 mm kademeleme için yuvarlama (yukarı)
        static double RoundUpTo10(double v) => Math.Ceiling(v / 10.0) * 10.0;

        /// <summary>
        /// Builds the controls, loads the embedded logo and icon, copies values from init into the
        /// controls, wires OK and Cancel, then lays everything out in a two-column table.
        /// </summary>
        public BoltPlaceDialog(BoltingParams init)
        {
            // Controls
            ddHead = new DropDown { Items = { "Hex", "SocketCap", "Button", "Countersunk" } };
            // Must stay in the same order as the Ms array used below, since the selected index is
            // looked up by nominal size.
            ddDia = new DropDown { Items = { "M6", "M8", "M10", "M12", "M14", "M16", "M20", "M24" }, SelectedIndex = 3 };
            // Length mm kademesi: 10 mm'ye sabitle
            numLen = new Eto.Forms.NumericUpDown
            {
                MinValue = 10,
                MaxValue = 500,
                Increment = 10,   // adım 10 mm
                DecimalPlaces = 0, // tam sayı
            };

            // Tez görseline uygun kelime: "Include nut"
            cbNut = new CheckBox { Text = "Include nut", Checked = true };
            // The item index equals the washer count, so SelectedIndex is read back directly as
            // WasherCount.
            ddWash = new DropDown { Items = { "0", "1", "2" }, SelectedIndex = 2 };
            // Index order None, Through, Counterbore, Countersink is assumed to match HoleType's
            // values.
            ddHole = new DropDown { Items = { "None", "Through", "Counterbore", "Countersink" }, SelectedIndex = 1 };
            // Index order Loose, Normal, Tight is assumed to match FitClass's values.
            ddFit = new DropDown { Items = { "Loose", "Normal", "Tight" }, SelectedIndex = 1 };
            cbUpd = new CheckBox { Text = "Update hole on host", Checked = true };



            Title = "Place Bolt";
            Padding = 12;
            MinimumSize = new Size(400, 0);


            // HEADER: logo + icon (EMBEDDED)
            var asm = Assembly.GetExecutingAssembly();
            var resNames = asm.GetManifestResourceNames();

            Bitmap logo;
            // The manifest name must match the embedded resource's full name, including the
            // DorriLin.Resources prefix.
            using (var s = asm.GetManifestResourceStream("DorriLin.Resources.Logo_Yatay.png"))
                logo = new Bitmap(s);

            Icon icon;
            using (var s = asm.GetManifestResourceStream("DorriLin.Resources.valvivel_icon_transparent.ico"))
                icon = new Icon(s);

            // İstersen logo boyutu
            var logoScaled = new Bitmap(logo, 200, 55, ImageInterpolation.Default);

            // The logo is shown at a fixed 200 x 55 size, whatever the source image's proportions.
            var imgLogo = new ImageView { Image = logoScaled };

            // Dialog ikonu
            Icon = icon;

            // Fill values
            int[] Ms = { 6, 8, 10, 12, 14, 16, 20, 24 };
            ddHead.SelectedIndex = (int)init.HeadType;
            // A size missing from the list falls back to index 3 (M12). For example, a Nominal of
            // 18 gives IndexOf -1, so the dropdown shows M12.
            int nomIdx = Array.IndexOf(Ms, init.Nominal);
            if (nomIdx < 0) nomIdx = 3;
            ddDia.SelectedIndex = nomIdx;
            // Sadece host'tan ya da başlangıçtan gelen değeri 10 mm'ye yuvarla
            numLen.Value = RoundUpTo10(init.Length);
            cbNut.Checked = init.IncludeNut;
            // Clamps the count to the three items: -1 selects 0, and 5 selects 2.
            ddWash.SelectedIndex = Math.Max(0, Math.Min(2, init.WasherCount));
            ddHole.SelectedIndex = (int)init.HoleType;
            ddFit.SelectedIndex = (int)init.Fit;
            cbUpd.Checked = init.UpdateHole;

            // Buttons
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel" };

            ok.Click += (s, e) =>
            {
                // A fresh object is built, so the init instance passed to the constructor is never
                // changed.
                _result = new BoltingParams
                {
                    HeadType = (BoltHeadType)ddHead.SelectedIndex,
                    DiameterText = ddDia.SelectedValue?.ToString() ?? "M12",
                    Length = RoundUpTo10((double)numLen.Value),
                    IncludeNut = cbNut.Checked == true,
                    WasherCount = ddWash.SelectedIndex,
                    HoleType = (HoleType)ddHole.SelectedIndex,
                    Fit = (FitClass)ddFit.SelectedIndex,
                    UpdateHole = cbUpd.Checked ?? true
                };
                // Passing _result to Close makes it the dialog's result for the caller.
                Close(_result);
            };

            cancel.Click += (s, e) =>
            {
                // Cancel closes without passing a result, so the caller does not get a
                // BoltingParams from this path.
                _result = null;
                Close();
            };

            // The empty first cell pushes the logo into the right-hand column.
            var headerRow = new TableRow(
                null,
                new TableCell(imgLogo)              // sağ üst logo
            );

            // The null row is a spacer that takes up any extra height, so the button row stays at
            // the bottom.
            var layout = new TableLayout
            {
                Spacing = new Size(8, 6),
                Rows =
    {
        headerRow,
        new TableRow(new TableCell(new Label { Text = "Head type" }), new TableCell(ddHead)),
        new TableRow(new TableCell(new Label { Text = "Diameter" }),  new TableCell(ddDia)),
        new TableRow(new TableCell(new Label { Text = "Length (mm)" }),new TableCell(numLen)),
        new TableRow(new TableCell(new Label { Text = "Nut" }),       new TableCell(cbNut)),
        new TableRow(new TableCell(new Label { Text = "Washers (top+bottom)" }), new TableCell(ddWash)),
        new TableRow(new TableCell(new Label { Text = "Hole type" }), new TableCell(ddHole)),
        new TableRow(new TableCell(new Label { Text = "Fit" }),       new TableCell(ddFit)),
        new TableRow(new TableCell(cbUpd)),
        null, // spacer
        new TableRow(new TableCell(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Items = { new StackLayoutItem(ok), new StackLayoutItem(cancel) }
        }))
    }
            };

            Content = layout;
        }
    }

    // -------------------------------
    // Basit geometri jeneraları
    // -------------------------------
    internal static class GeoUtil
    {
        public static Polyline HexagonPolyline(double acrossFlats)
        {
            // Converts the across-flats width to the circumradius, s/√3; for s = 18 the corners
            // lie about 10.39 from the centre.
            double R = acrossFlats / Math.Sqrt(3);
            var pts = new List<Point3d>(7);
            for (int i = 0; i < 6; i++)
            {
                // Corners sit at 30°, 90°, 150° and so on, so two flats face ±X.
                double a = i * (Math.PI / 3.0) + (Math.PI / 6.0);
                pts.Add(new Point3d(R * Math.Cos(a), R * Math.Sin(a), 0));
            }
            // Repeats the first corner so the polyline is closed, which ExtrudeClosedCurveSolid
            // requires.
            pts.Add(pts[0]);
            return new Polyline(pts);
        }

        public static Brep ExtrudeClosedCurveSolid(Curve crv, double height, bool alongPosZ, double tol)
        {
            // Open curves give null, and callers must handle that.
            if (!crv.IsClosed) return null;
            var dir = (alongPosZ ? Vector3d.ZAxis : -Vector3d.ZAxis) * height;
            var srf = Surface.CreateExtrusion(crv, dir);
            var brep = Brep.CreateFromSurface(srf);
            // Capping the planar ends turns the open extruded tube into a closed solid; if no brep
            // was created, the result is null.
            return brep?.CapPlanarHoles(tol);
        }
    }

    internal static class BoltModeler
    {
        // Blok adları
        public static string BoltBlockName(BoltingParams p)
            => $"Bolt_{p.HeadType}_M{p.Nominal}x{p.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Washer and nut names depend only on M, so every assembly of one size shares those
        /// definitions whatever the head or length.
        /// </summary>
        public static string WasherBlockName(int M) => $"Washer_M{M}";
        public static string NutBlockName(int M) => $"Nut_M{M}";

        // --- Definition'ları oluştur (tek sefer) ---
        public static int EnsureBoltDefinition(RhinoDoc doc, BoltingParams p)
        {
            // For example, a Hex head, M12 and Length 50 give "Bolt_Hex_M12x50". Invariant culture
            // keeps the decimal point the same in every locale.
            string defName = BoltBlockName(p);
            var existing = doc.InstanceDefinitions.Find(defName, ignoreDeleted: true);
            // An existing definition is returned unchanged, so a geometry change needs a new name
            // to appear.
            if (existing != null) return existing.Index;

            double tol = doc.ModelAbsoluteTolerance;
            int M = p.Nominal;
            // For M12, max(11.5, 11.4) = 11.5. For M6, max(5.5, 5.7) = 5.7. The two formulas agree
            // at M10, where both give 9.5.
            double shaftD = Math.Max(M - 0.5, 0.95 * M); // M12 için ≈11.5
            double shaftR = 0.5 * shaftD;

            var bits = new List<GeometryBase>();
            var attrs = new List<ObjectAttributes>();

            // Each head is built from the origin upward along +Z. If the table lookup for the
            // chosen head type fails, every later branch's type check also fails, so control ends
            // in the fallback branch.
            if (p.HeadType == BoltHeadType.Hex && IsoTables.TryGetHexHead(M, out var hex))
            {
                // hex.s is the across-flats width and hex.k is the head height.
                var hexPl = GeoUtil.HexagonPolyline(hex.s);
                var solidHex = GeoUtil.ExtrudeClosedCurveSolid(
                    new PolylineCurve(hexPl), hex.k, alongPosZ: true, tol);
                if (solidHex != null)
                {
                    bits.Add(solidHex);
                    attrs.Add(new ObjectAttributes());
                }
            }
            else if (p.HeadType == BoltHeadType.SocketCap && IsoTables.TryGetSocketCap(M, out var cap))
            {
                // A capped cylinder of diameter d and height k, standing on the origin.
                var cyl = new Cylinder(new Circle(Point3d.Origin, 0.5 * cap.d), cap.k);
                var brep = Brep.CreateFromCylinder(cyl, true, true);
                if (brep != null) { bits.Add(brep); attrs.Add(new ObjectAttributes()); }
            }
            else if (p.HeadType == BoltHeadType.Button && IsoTables.TryGetButtonHead(M, out var btn))
            {
                var cyl = new Cylinder(new Circle(Point3d.Origin, 0.5 * btn.d), btn.k);
                var brep = Brep.CreateFromCylinder(cyl, true, true);
                if (brep != null) { bits.Add(brep); attrs.Add(new ObjectAttributes()); }
            }
            else if (p.HeadType == BoltHeadType.Countersunk && IsoTables.TryGetCountersunk(M, out var csk))
            {
                // The cone's apex lies h below the origin and its base, radius d/2, on the origin
                // plane, so the head narrows down into the hole along -Z.
                var cone = new Cone(new Plane(new Point3d(0, 0, -csk.h), Vector3d.ZAxis), csk.h, 0.5 * csk.d);
                var brep = Brep.CreateFromCone(cone, true);
                if (brep != null) { bits.Add(brep); attrs.Add(new ObjectAttributes()); }
            }
            else
            {
                // Fallback: hex headless (küçük dairesel mp)
                var head = new Cylinder(new Circle(Point3d.Origin, 0.75 * M * 0.5), 0.6 * M);
                // Fallback head of diameter 0.75·M and height 0.6·M; M12 gives 9 by 7.2.
                var hb = Brep.CreateFromCylinder(head, true, true);
                if (hb != null) { bits.Add(hb); attrs.Add(new ObjectAttributes()); }
            }

            // Shaft negatif Z'ye gider, boyu = -Length
            var shaft = Brep.CreateFromCylinder(new Cylinder(new Circle(Point3d.Origin, shaftR), -p.Length), true, true);
            // The negative height runs the shaft from z = 0 down to z = -Length, so the head's
            // underside is the insertion point. For Length 50 the shaft spans 0 to -50.
            if (shaft != null) { bits.Add(shaft); attrs.Add(new ObjectAttributes()); }

            // Uses the origin as the base point. The returned index is what
            // InsertBoltAssemblyAsBlocks checks, treating a negative value as failure.
            return doc.InstanceDefinitions.Add(defName, "Bolt body", Point3d.Origin, bits, attrs);
        }

        public static int EnsureWasherDefinition(RhinoDoc doc, int M)
        {
            string name = WasherBlockName(M);
            var existing = doc.InstanceDefinitions.Find(name, true);
            if (existing != null) return existing.Index;

            double tol = doc.ModelAbsoluteTolerance;

            // --- Ana ölçüler (bilmiyorsak M'den türet) ---
            IsoTables.WasherDim w;
            // Without a table entry, the dimensions are derived from M; M12 gives 13, 24 and
            // max(1.6, 1.56) = 1.6.
            if (!IsoTables.TryGetWasher(M, out w))
                w = new IsoTables.WasherDim(M + 1.0, M * 2.0, Math.Max(1.6, 0.13 * M));

            // --- Silindirik pul ---
            var outerCyl = new Cylinder(new Circle(Plane.WorldXY, 0.5 * w.od), w.t);
            // Both cylinders stand on WorldXY with the washer thickness t along +Z, so their caps
            // line up for the subtraction.
            var innerCyl = new Cylinder(new Circle(Plane.WorldXY, 0.5 * w.id), w.t);
            var outer = Brep.CreateFromCylinder(outerCyl, true, true);
            var inner = Brep.CreateFromCylinder(innerCyl, true, true);

            // --- Boolean fark: Plan köşeye düşüyorsa güvenli fallback ---
            Brep body = null;
            if (outer != null && inner != null)
            {
                // Subtracting the inner cylinder from the outer leaves a ring; only the first
                // result piece is kept.
                var booleans = Brep.CreateBooleanDifference(outer, inner, tol);
                if (booleans != null && booleans.Length > 0)
                    body = booleans[0];
            }
            // If the subtraction fails, a solid disc without a hole is used so that placement can
            // go on.
            if (body == null) body = outer; // kırmadan devam

            var geoms = new List<GeometryBase>() { body };
            var attrs = new List<ObjectAttributes>() { new ObjectAttributes() };
            return doc.InstanceDefinitions.Add(name, "Plain washer (+Z)", Point3d.Origin, geoms, attrs);
        }


        public static int EnsureNutDefinition(RhinoDoc doc, int M)
        {
            string name = NutBlockName(M);
            var existing = doc.InstanceDefinitions.Find(name, true);
            if (existing != null) return existing.Index;

            double tol = doc.ModelAbsoluteTolerance;
            // Estimated nut when the table lacks M: across flats 1.5·M and height 0.8·M, so M12
            // gives 18 and 9.6.
            if (!IsoTables.TryGetNut(M, out var n))               // yoksa M'den tahmin et
                n = new IsoTables.HexNutDim(1.5 * M, 0.8 * M);

            // Nut geometrisi: hex prizma, +Z yönünde m yükseklik
            var hexPl = GeoUtil.HexagonPolyline(n.s);
            var solidNut = GeoUtil.ExtrudeClosedCurveSolid(
                new PolylineCurve(hexPl), n.m, alongPosZ: true, tol);

            var geoms = new List<GeometryBase> { solidNut };
            var attrs = new List<ObjectAttributes> { new ObjectAttributes() };
            return doc.InstanceDefinitions.Add(name, "Hex nut (+Z)", Point3d.Origin, geoms, attrs);
        }

        // --- Instance ekleme: tek bolt, yanlara washer/nut örnekle ---
        public static List<Guid> InsertBoltAssemblyAsBlocks(RhinoDoc doc, BoltingParams p, Plane facePlane, double stackThickness)
        {
            // Collects the IDs of the objects added; it stays empty if the bolt definition could
            // not be created.
            var added = new List<Guid>();

            int boltDef = EnsureBoltDefinition(doc, p);
            if (boltDef < 0) return added;

            int washerDef = -1, nutDef = -1;
            // Countersunk heads never get a washer definition, so neither washer is placed for
            // them.
            if (p.HeadType != BoltHeadType.Countersunk && p.WasherCount > 0)
                washerDef = EnsureWasherDefinition(doc, p.Nominal);
            if (p.IncludeNut)
                nutDef = EnsureNutDefinition(doc, p.Nominal);

            // Üst düzlem: yüzey; alt düzlem: paket kalınlığı kadar aşağıda, ters Z yönünde
            Plane topPlane = facePlane;
            // Plane is a value type, so bottomPlane starts as a separate copy of the face plane.
            Plane bottomPlane = topPlane;
            // The bottom plane sits stackThickness below the face, along the face normal, on the
            // far side of the clamped parts.
            bottomPlane.Origin = topPlane.Origin - topPlane.ZAxis * stackThickness;
            bottomPlane.ZAxis = -topPlane.ZAxis;
            // Rebuilding Y and then X keeps a right-handed frame: with Z flipped, Y comes out as
            // -Y and X keeps its original direction.
            bottomPlane.YAxis = Vector3d.CrossProduct(bottomPlane.ZAxis, topPlane.XAxis);
            bottomPlane.YAxis.Unitize();
            bottomPlane.XAxis = Vector3d.CrossProduct(bottomPlane.YAxis, bottomPlane.ZAxis);
            bottomPlane.XAxis.Unitize();

            // Maps each block's origin and +Z onto the plane's origin and normal, so parts
            // modelled along +Z point away from the stack.
            var tformTop = Transform.PlaneToPlane(Plane.WorldXY, topPlane);
            var tformBottom = Transform.PlaneToPlane(Plane.WorldXY, bottomPlane);

            // Üst washer varsa bolt washer kalınlığı kadar yukarı alınır
            double dzWasher = 0.0;
            // Only a table washer thickness lifts the bolt; without a table entry dzWasher stays
            // 0.
            if (p.WasherCount > 0 && p.HeadType != BoltHeadType.Countersunk && IsoTables.TryGetWasher(p.Nominal, out var w))
                dzWasher = w.t;

            // The translation is applied after placement, along the face normal; a washer with t =
            // 2.5 lifts the head's underside 2.5 above the face, onto the top washer.
            Transform xBolt = (dzWasher > 0.0) ? Transform.Translation(topPlane.ZAxis * dzWasher) * tformTop : tformTop;
            added.Add(doc.Objects.AddInstanceObject(boltDef, xBolt));

            // Üst washer yüzeye, alt washer alt düzleme oturur
            if (washerDef >= 0 && p.WasherCount > 0 && p.HeadType != BoltHeadType.Countersunk)
                added.Add(doc.Objects.AddInstanceObject(washerDef, tformTop));
            // The second washer uses the bottom plane, so it grows outward from the far side of
            // the stack.
            if (washerDef >= 0 && p.WasherCount > 1)
                added.Add(doc.Objects.AddInstanceObject(washerDef, tformBottom));

            if (nutDef >= 0 && p.IncludeNut)
            {
                // Nut, alt washer varsa onun üstünde dursun
                Transform xNut = tformBottom;
                // The nut is moved along the bottom plane's Z, away from the stack. With a stack
                // of 20 and t = 2.5, the nut starts 22.5 below the face.
                if (p.WasherCount > 1 && IsoTables.TryGetWasher(p.Nominal, out var wBottom) && wBottom.t > 0.0)
                    xNut = Transform.Translation(bottomPlane.ZAxis * wBottom.t) * tformBottom;
                added.Add(doc.Objects.AddInstanceObject(nutDef, xNut));
            }
            // IDs come back in placement order: bolt, then top washer, bottom washer and nut when
            // present.
            return added;
        }
    } // BoltModeler sınıfının kapanış parantezi

    /// <summary>
    /// Holds hole settings with the nominal size already as an integer, rather than the "M12"-style
    /// text kept by BoltingParams.
    /// </summary>
    internal class HolePlaceParams
    {
        public BoltHeadType HeadType; // opsiyonel
        public int Nominal;           // M değeri
        public HoleType HoleType;
        public FitClass Fit;
    }

} // namespace DorriLin.Objects.Bolt
