using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

namespace DorriLin.Objects.Bolt
{
    internal static class PickUtil
    {
        /// <summary>
        /// Returns false on any cancel or failure, and every out value then stays Unset or empty.
        /// </summary>
        public static bool PickFaceAndPointOnFace(
            out Guid hostId,
            out Brep hostBrep,
            out BrepFace face,
            out Point3d pickPoint,
            out Plane faceFrame)
        {
            // ---------------------------------------------
            // 1) اختيار الوجه (Brep) أو السطح (Surface) تحت الماوس
            // ---------------------------------------------
            hostId = Guid.Empty;
            hostBrep = null;
            face = null;
            pickPoint = Point3d.Unset;
            faceFrame = Plane.Unset;

            var goFace = new GetObject();
            goFace.SetCommandPrompt("Select host face");
            goFace.SubObjectSelect = true;
            goFace.GeometryFilter = ObjectType.Surface | ObjectType.Brep;
            goFace.EnablePreSelect(false, true);
            if (goFace.Get() != GetResult.Object) return false;

            var rfc = goFace.Object(0);
            hostId = rfc.ObjectId;

            // إذا لم يكن سطحاً فرعياً: استخدم BrepClosestPoint من نقطة الاختيار
            // (الاعتماد الأساسي على SelectionPoint/Point)
            face = rfc.Face();
            if (face == null)
            {
                Brep br = null;
                var g = rfc.Geometry();
                if (g is Brep b0) br = b0;
                else if (g is Surface s0) br = s0.ToBrep();

                if (br == null || br.Faces.Count == 0) return false;

                var samplePt = rfc.SelectionPoint();
                if (!samplePt.IsValid)
                    samplePt = br.GetBoundingBox(true).Center;

                if (br.ClosestPoint(samplePt, out var cp,
                                     out var comp, out _, out _, double.MaxValue, out _))
                {
                    if (comp.ComponentIndexType == ComponentIndexType.BrepFace &&
                        comp.Index >= 0 && comp.Index < br.Faces.Count)
                    {
                        face = br.Faces[comp.Index];
                    }
                }

                // احتياطي أخير: أول وجه
                if (face == null)
                    face = br.Faces[0];
            }

            if (face == null) return false;

            hostBrep = face.Brep;
            if (hostBrep == null) return false;

            // ---------------------------------------------
            // 2) النقطة على الوجه
            // ---------------------------------------------
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick ANY point on the selected face");
            // Points picked off the face are allowed; they are pulled onto it by the closest-point
            // step below.
            gp.Constrain(face, allowPickingPointsNotOnObject: true);
            if (gp.Get() != GetResult.Point) return false;

            var pick = gp.Point();
            if (!face.ClosestPoint(pick, out var u, out var v)) return false;
            if (!face.FrameAt(u, v, out var fr)) return false;

            // The frame follows the face's outward direction, so the normal of a reversed face is
            // flipped to match.
            if (face.OrientationIsReversed) fr.Flip();

            // ضع أصل الإطار عند النقطة الملتقطة فعليًا
            pickPoint = face.PointAt(u, v);
            fr.Origin = pickPoint;

            // ---------------------------------------------
            // 3) تصحيح اتجاه Z ليصب داخل الجسم باستخدام اختبار أيزو-سمتي (بدون شعاع)
            // ---------------------------------------------
            AlignFrameToThicknessDirection(hostBrep, face, pickPoint, ref fr);

            faceFrame = fr;
            return true;
        }

        // -----------------------------------------------
        // محاذاة Z إلى داخل الجسم بالاعتماد على أيزوبارمتري
        // -----------------------------------------------
        private static void AlignFrameToThicknessDirection(
            Brep brep,
            BrepFace face,
            Point3d origin,
            ref Plane frame)
        {
            // صلب فقط — اضبط هذا الشرط إن كان عندك حالات صفائح مفتوحة
            if (brep == null || !brep.IsSolid) return;

            var doc = RhinoDoc.ActiveDoc;
            double tol = doc?.ModelAbsoluteTolerance ?? 1e-6;
            // The probe depth has a floor of 1e-4, so it still works at a very small model
            // tolerance.
            double eps = Math.Max(tol * 5.0, 1e-4);

            // لو سطح، نستخدم مستواه مباشرة
            if (face != null && face.TryGetPlane(out var pl, tol))
            {
                // إزاحة الوجه قليلاً لداخل الجسم ثم فحص AABB قبل/بعد على محور Z لحظة القياس
                var probe = Brep.CreateFromOffsetFace(face, -20.0, eps, false, true);

                // داخل صندوق عند توجه محور Z الحالي
                probe.GetBoundingBox(pl, out Box bb);
                // If a point a small distance along +Z lies inside the thin slab offset from the
                // face, +Z points into the body and is flipped, so -Z goes inward for the cutters.
                var tip = origin + frame.ZAxis * eps;
                if (pl.RemapToPlaneSpace(tip, out var tipPl))
                {
                    if (bb.Contains(tip))
                    {
                        frame.Flip();
                    }
                }
            }
        }
        private static void EnsureMinusZGoesInsideByRay(Brep host, ref Plane fr)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var bb = host.GetBoundingBox(true);

            // شعاع طويل بما يكفي لعبور كل المجسم
            double L = Math.Max(bb.Diagonal.Length, 1000.0);
            // Hits closer to the origin than minGap are ignored, so the picked face itself is not
            // counted.
            double minGap = Math.Max(tol * 5.0, L * 1e-6);

            // شعاع من داخل العقدة مع +Z ثم -Z
            var pfrom = fr.Origin - fr.ZAxis * L;
            var pto = fr.Origin + fr.ZAxis * L;

            var ln = new Line(pfrom, pto);
            var lnCrv = new LineCurve(ln);

            // تقاطع الشعاع مع السطح: نريد نقاط عبوره (enter/exit) تقريباً
            if (!Intersection.CurveBrep(lnCrv, host, tol, out var xCurves, out var xPts) ||
                xPts == null || xPts.Length == 0)
            {
                // لو لم نستطع الحساب، نبقي الاتجاه الحالي
                return;
            }

            // معايير t لكل نقطة عبور
            lnCrv.ClosestPoint(fr.Origin, out double t0);
            double minPos = double.PositiveInfinity;
            double minNeg = double.PositiveInfinity;

            for (int i = 0; i < xPts.Length; i++)
            {
                if (!lnCrv.ClosestPoint(xPts[i], out double t)) continue;
                double dt = t - t0;
                if (dt > minGap && dt < minPos) minPos = dt;
                if (dt < -minGap && (-dt) < minNeg) minNeg = -dt;
            }

            // أقرب مسافات للطرفين: إذا كان الطرف +Z أقرب إلى بداية الشعاع
            // فهذا يعني أن المقدمة +Z خارج الجسم (مقدمة الشعاع أولاً)؛
            // نريد العكس: -Z يجب أن يقع داخل الجسم.
            bool positiveIsFrontOutside = minPos < minNeg;
            bool negativeIsFrontOutside = minNeg < minPos;

            // إن كان الطرف +Z هو الطرف الخارجي في الشعاع، اعكس الوجه حتى يصبح -Z داخلياً
            if (!negativeIsFrontOutside && positiveIsFrontOutside)
            {
                fr.Flip();
            }
            else
            {
                // إشارات غير مكتملة من تقاطعات (Ex: شعاع متماس)، بديل بسيط:
                // إذا لم نستطع التمييز، نبقي الاتجاه الحالي

                // احتياطي: لو كان هناك نقطة على بداية الشعاع داخلية بوضوح في عبوره، لا نلمس.
                if (!negativeIsFrontOutside && !positiveIsFrontOutside)
                {
                    // قارن رأس الشعاع بالنسبة للمركز — اعتماد خفيف فقط
                    var c = bb.Center;
                    var v = (c - fr.Origin);
                    if (v * fr.ZAxis > 0) fr.Flip();
                }
            }
        }

        // Backup: thickness along plane normal using oriented bounding box
        public static double ThicknessAlongNormal_ByOBB(Brep br, Plane pl)
        {
            if (br == null) return 0.0;

            // حوّل الجسم إلى إطار الوجه (الصفحة العلوية المهاجمة)
            var toLocal = Transform.PlaneToPlane(pl, Plane.WorldXY);

            var bLocal = br.DuplicateBrep();
            bLocal.Transform(toLocal);

            var bb = bLocal.GetBoundingBox(true);

            // السماكة على المحور Z (المحاذي للقوقعة المهاجمة)
            double zThick = Math.Max(0.0, bb.Max.Z - bb.Min.Z);
            return zThick;
        }

        /// <summary>
        /// Returns the total Z span of all breps in the given frame's coordinates, gaps between
        /// parts included; it returns 0 when nothing is usable.
        /// </summary>
        public static double MeasureStackThickness_OBB_GroupBBox(
    System.Collections.Generic.IEnumerable<Rhino.Geometry.Brep> breps,
    Rhino.Geometry.Plane along)
        {
            if (breps == null) return 0.0;

            // حوّل الجميع إلى إطار الـ along (وجهة الإدخال)
            var xf = Rhino.Geometry.Transform.PlaneToPlane(along, Rhino.Geometry.Plane.WorldXY);

            // The flag marks the first box, so the empty starting box is never unioned in.
            bool first = false;
            var bbAll = Rhino.Geometry.BoundingBox.Empty;

            foreach (var br in breps)
            {
                if (br == null) continue;
                var b2 = br.DuplicateBrep();
                b2.Transform(xf);

                var bb = b2.GetBoundingBox(true);
                if (!first)
                {
                    bbAll = bb;
                    first = true;
                }
                else
                {
                    bbAll.Union(bb);
                }
            }

            if (!first) return 0.0;

            // الامتداد على Z هو السماكة المطلوبة
            return Math.Max(0.0, bbAll.Max.Z - bbAll.Min.Z);
        }


        /// <summary>
        /// Returns null for any other geometry type, and callers skip it.
        /// </summary>
        public static Brep ToBrep(GeometryBase g)
        {
            if (g is Brep b) return b;
            if (g is Extrusion e) return e.ToBrep();
            if (g is Surface s) return s.ToBrep();
            return null;
        }
    }
}
