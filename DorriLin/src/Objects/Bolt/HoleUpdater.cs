/*
 * Cuts bolt holes into a host solid and tags the parts of a bolt assembly with user strings.
 * UpdateHoleOnHostForBolt builds a through cylinder hanging below the top plane and may add a
 * counterbore cylinder or a countersink cone. It unions these cutters and subtracts them from the
 * host. If the difference fails, it splits the host instead and filters the pieces by bounding
 * box, then replaces the host object with the result. Because every cutter extends along the
 * plane's negative Z axis, the hole only enters the host when that direction points into the
 * material. TagAssembly marks the bolt, its companion parts and the host with a shared assembly
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DorriLin.Objects.Bolt
{
    internal static class HoleUpdater
    {
        // العلامات
        public const string UX_ASM = "NT_ASM_ID";
        /// <summary>
        /// Keys for the user strings TagAssembly writes; the host also gets keys formed from a
        /// prefix plus the assembly id.
        /// </summary>
        public const string UX_HOST = "NT_HOST_ID";
        public const string UX_STACKT = "NT_STACK_T";
        public const string UX_HOLE = "NT_HOLE_TYPE";
        public const string UX_FIT = "NT_FIT";

        /// <summary>
        /// Returns false when the host is neither a Brep nor an Extrusion, when no cutter could be
        /// built, or when both the difference and the split attempts fail; otherwise the host is
        /// replaced and true is returned.
        /// </summary>
        public static bool UpdateHoleOnHostForBolt(
            RhinoDoc doc,
            Guid hostId,
            Plane topPlane,
            double stackThickness,
            HolePlaceParams hp,
            double tol)
        {
            var objHost = doc.Objects.FindId(hostId);
            var brepHost = objHost?.Geometry as Brep ?? (objHost?.Geometry as Extrusion)?.ToBrep();
            if (brepHost == null) return false;

            // Clearance per side: Tight 0.3, Normal 0.6, any other fit 1.0; it is added on both
            // sides of the diameter.
            double cl = (hp.Fit == FitClass.Tight) ? 0.3 :
                        (hp.Fit == FitClass.Normal) ? 0.6 : 1.0;
            // For M10 with Normal fit, 0.5 * (10 + 1.2) = 5.6.
            double rHole = 0.5 * (hp.Nominal + 2.0 * cl);

            // Depth covers the stack plus the tolerance at both ends, but is never less than twice
            // the nominal size; for stack 8 and M10 it is 20.
            double hThrough = Math.Max(stackThickness + 2.0 * tol, 2.0 * hp.Nominal);
            var cutters = new List<Brep>
    {
        BuildThrough(topPlane, rHole, hThrough, tol)
    };

            if (hp.HoleType == HoleType.Counterbore)
            {
                // When the table lacks this size, head dimensions fall back to 1.6 and 0.6 times
                // the nominal. The recess radius adds 0.3 per side, and its depth is head height
                // plus 0.2, capped at 40% of the through depth (8 for a depth of 20).
                if (!IsoTables.TryGetSocketCap(hp.Nominal, out var hd)) hd = new IsoTables.HeadCylDim(hp.Nominal * 1.6, hp.Nominal * 0.6);
                cutters.Add(BuildCounterbore(topPlane, 0.5 * (hd.d + 0.6), Math.Min(hd.k + 0.2, hThrough * 0.4), tol));
            }
            else if (hp.HoleType == HoleType.Countersink)
            {
                if (!IsoTables.TryGetCountersunk(hp.Nominal, out var sk)) sk = new IsoTables.CskDim(hp.Nominal * 2.0, hp.Nominal * 0.5);
                cutters.Add(BuildCountersink(topPlane, 0.5 * (sk.d + 0.6), Math.Min(sk.h + 0.2, hThrough * 0.4), tol));
            }
            // A builder returns null when capping fails; such cutters are dropped so the boolean
            // calls never see null.
            cutters.RemoveAll(b => b == null);
            if (cutters.Count == 0) return false;

            // Union already returns the first cutter when the boolean union fails, so in that case
            // only the through hole is cut.
            var cut = Union(cutters, tol) ?? cutters[0];

            // جرّب الطرح التقليدي أولًا
            Brep cut1 = null;
            // Only the first difference result is kept; exceptions are swallowed so the split
            // fallback still runs.
            try { var arr = Brep.CreateBooleanDifference(brepHost, cut, tol); if (arr != null && arr.Length > 0) cut1 = arr[0]; }
            catch { }

            // إن فشل، استخدم Split مع فلترة الأجزاء المتقاطعة مع الكتلة (لا نحتاج بحثًا عن سطح)
            if (cut1 == null)
            {
                try
                {
                    // Split fallback: pieces whose bounding boxes lie within the cutter's box are
                    // treated as the hole material and dropped; the host around the hole reaches
                    // past that box and is kept.
                    var parts = Brep.CreateBooleanSplit(brepHost, cut, tol);
                    if (parts != null && parts.Length > 0)
                    {
                        var bboxCut = cut.GetBoundingBox(true);
                        var keep = new List<Brep>();
                        foreach (var p in parts)
                        {
                            var bb = p.GetBoundingBox(true);
                            // A piece within the cutter's box leaves the joined box as it was.
                            bb.Union(bboxCut);
                            bool inside = bb.Diagonal.Length <= bboxCut.Diagonal.Length + tol;
                            if (!inside) keep.Add(p); // احذف الأجزاء الواقعة داخل القطع فقط
                        }
                        // If every piece lies within the cutter's box, the unmodified host is kept
                        // so that something is still written back.
                        if (keep.Count == 0) keep.Add(brepHost.DuplicateBrep());
                        // Several surviving pieces are unioned, and if that union fails only the
                        // first piece is written back.
                        cut1 = (keep.Count == 1) ? keep[0] : Union(keep, tol);
                    }
                }
                catch { }
            }

            if (cut1 == null) return false;

            // The outcome of Replace is not checked; true is returned either way.
            doc.Objects.Replace(hostId, cut1);
            return true;
        }

        /// <summary>
        /// Null objects are skipped silently; the attributes are duplicated, changed and written
        /// back in one modify call.
        /// </summary>
        static void SetUserStringOn(RhinoDoc doc, RhinoObject obj, string k, string v)
        {
            if (obj == null) return;
            var attr = obj.Attributes.Duplicate();
            attr.SetUserString(k, v);
            doc.Objects.ModifyAttributes(obj, attr, true);
        }

        /// <summary>
        /// Copies every user string of one object onto another, overwriting keys that already exist
        /// on the target.
        /// </summary>
        static void CopyUserStrings(RhinoDoc doc, RhinoObject from, RhinoObject to)
        {
            if (from == null || to == null) return;
            var us = from.Attributes.GetUserStrings();
            var attr = to.Attributes.Duplicate();
            if (us != null) { foreach (string k in us.AllKeys) attr.SetUserString(k, us[k]); }
            doc.Objects.ModifyAttributes(to, attr, true);
        }

        public static void TagAssembly(RhinoDoc doc,
            Guid boltId,
            IEnumerable<Guid> otherIds,
            Guid hostId,
            double stackT,
            HoleType hole,
            FitClass fit)
        {
            // A new id is made on every call, so tagging the same bolt again starts a separate
            // assembly.
            var assemId = Guid.NewGuid().ToString();

            // علّم البولت
            var bolt = doc.Objects.FindId(boltId);
            SetUserStringOn(doc, bolt, UX_ASM, assemId);
            SetUserStringOn(doc, bolt, UX_HOST, hostId.ToString());
            // Invariant culture keeps the decimal separator the same whatever the user's locale.
            SetUserStringOn(doc, bolt, UX_STACKT, stackT.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SetUserStringOn(doc, bolt, UX_HOLE, hole.ToString());
            SetUserStringOn(doc, bolt, UX_FIT, fit.ToString());

            // علّم المكوّنات الأخرى
            foreach (var id in otherIds)
            {
                var o = doc.Objects.FindId(id);
                SetUserStringOn(doc, o, UX_ASM, assemId);
                SetUserStringOn(doc, o, UX_HOST, hostId.ToString());
            }

            // علّم الهوست إشارة أنّ لديه أسمبلي واحدة على الأقل
            var host = doc.Objects.FindId(hostId);
            if (host != null)
            {
                var attr = host.Attributes.Duplicate();
                // The assembly id is part of the key, so one host can record several assemblies,
                // each mapped to its bolt id.
                attr.SetUserString("NT_HAS_ASM_" + assemId, boltId.ToString());
                doc.Objects.ModifyAttributes(host, attr, true);
            }
        }
        /// <summary>
        /// Extrudes a full circle of radius r on the top plane by h along negative Z and caps it
        /// into a closed cylinder.
        /// </summary>
        private static Brep BuildThrough(Plane plTop, double r, double h, double tol)
        {
            var circ = new ArcCurve(new Circle(plTop, r)); // 360° guaranteed
            var ext = Surface.CreateExtrusion(circ, -plTop.ZAxis * h);
            var cyl = Brep.CreateFromSurface(ext);
            return cyl?.CapPlanarHoles(tol);
        }

        /// <summary>
        /// Built the same way as the through cylinder; here d is the recess depth.
        /// </summary>
        private static Brep BuildCounterbore(Plane plTop, double r, double d, double tol)
        {
            var circ = new ArcCurve(new Circle(plTop, r));
            var ext = Surface.CreateExtrusion(circ, -plTop.ZAxis * d);
            var cyl = Brep.CreateFromSurface(ext);
            return cyl?.CapPlanarHoles(tol);
        }

        private static Brep BuildCountersink(Plane plTop, double r, double h, double tol)
        {
            // The cone's apex lies h below the top plane and its base, radius r, on the top face.
            var plApex = plTop; plApex.Origin = plTop.Origin - plTop.ZAxis * h;
            var cone = new Cone(plApex, h, r);
            return Brep.CreateFromCone(cone, capBottom: true);
        }

        /// <summary>
        /// Returns null for an empty list and the list's only item unchanged; a failed union yields
        /// the first item.
        /// </summary>
        private static Brep Union(List<Brep> list, double tol)
        {
            if (list == null || list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            var arr = Brep.CreateBooleanUnion(list, tol);
            return (arr != null && arr.Length > 0) ? arr[0] : list[0];
        }

    }
}
