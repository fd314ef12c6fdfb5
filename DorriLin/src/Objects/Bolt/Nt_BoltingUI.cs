using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace DorriLin.Objects.Bolt
{
    public class Nt_BoltingUI : Command
    {
        /// <summary>
        /// Rounds up to the next multiple of 10; for example, 27 becomes 30 and 30 stays 30.
        /// </summary>
        static double RoundUpTo10(double v) => Math.Ceiling(v / 10.0) * 10.0;

        // طول تلقائي مختصر: ستاك + واشر الرأس + واشر الصامولة + صامولة + 5 مم
        static double ComputeAutoLength(BoltingParams p, double stackT)
        {
            // قيم افتراضية
            double tWasherHead = 0, tWasherNut = 0, tNut = 0;

            // واشر الرأس إن لم يكن Countersunk و كان موجوداً (WasherCount>0)
            if (p.HeadType != BoltHeadType.Countersunk && p.WasherCount > 0)
            {
                if (IsoTables.TryGetWasher(p.Nominal, out var w)) tWasherHead = Math.Max(0.0, w.t);
            }

            // واشر الصامولة (عندما WasherCount>1 => توجد واشر إضافي للصامولة)
            if (p.WasherCount > 1)
            {
                if (IsoTables.TryGetWasher(p.Nominal, out var w2)) tWasherNut = Math.Max(0.0, w2.t);
            }

            // الصامولة
            if (p.IncludeNut)
            {
                if (IsoTables.TryGetNut(p.Nominal, out var n)) tNut = Math.Max(0.0, n.m);
            }

            // هامش وصول باقي البرغي
            double extra = 5.0;

            // قيمة خام:
            double raw = stackT + tWasherHead + tWasherNut + tNut + extra;

            // حد أدنى كي لا يمر تحت القبضة/المسنن
            raw = Math.Max(raw, 0.1 * p.Nominal);

            // تقريب للأعلى إلى مضاعف 10
            return RoundUpTo10(raw);
        }


        public override string EnglishName => "nmBoltingUI";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1) Dialog
            var dlg = new BoltPlaceDialog { Owner = RhinoEtoApp.MainWindow };
            var p = dlg.ShowModal();
            if (p == null) return Result.Cancel;

            // 2) Pick host
            if (!PickUtil.PickFaceAndPointOnFace(out Guid hostId, out var hostBrep, out var face, out var pick, out var fr))
                return Result.Cancel;

            // (A) patches: always include host
            var patchBreps = new List<Brep> { hostBrep };
            var patchIds = new List<Guid>();

            // (B) قائمة إضافية تحفظ كل الـ piece بعد التحويل لهندسة Brep (أبداً لا تضيع)
            var extraBreps = new List<Brep>();

            // 3) Pick other pieces
            var go = new GetObject();
            go.SetCommandPrompt("Select additional parts for stack thickness (Enter = none)");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.EnablePreSelect(false, true);
            go.GetMultiple(0, 0);

            if (go.CommandResult() == Result.Success)
            {
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var id = go.Object(i).ObjectId;
                    // The host is already first in the list, so selecting it again would count it
                    // twice.
                    if (id == hostId) continue;
                    var geom = go.Object(i).Geometry();
                    var pb = PickUtil.ToBrep(geom);
                    if (pb != null)
                    {
                        patchBreps.Add(pb);
                        patchIds.Add(id);
                        // This list is kept index-aligned with patchIds, and the hole loop below
                        // relies on that.
                        extraBreps.Add(pb);  // ⇐ نحفظها لاحقًا لطرحها إن لزم
                    }
                }
            }

            // 4) Thickness along Z
            double stackT = PickUtil.MeasureStackThickness_OBB_GroupBBox(patchBreps, fr);

            // 4.5) عيّن الطول تلقائيًا قبل الإدراج
            p.Length = RoundUpTo10(ComputeAutoLength(p, stackT));

            // 5) Insert
            var assemblyIds = BoltModeler.InsertBoltAssemblyAsBlocks(doc, p, fr, stackT);
            if (assemblyIds == null || assemblyIds.Count == 0) return Result.Failure;

            // 6) Tag — بولت هو الـ primary
            var boltId = assemblyIds[0];
            var others = assemblyIds.GetRange(1, assemblyIds.Count - 1);
            HoleUpdater.TagAssembly(doc, boltId, others, hostId, stackT, p.HoleType, p.Fit);

            // 7) (اختياري) اقتطاع الثقب من الهوست وكل قطعة أضيفت، بقياس ثخانة الطبقة لكل قطعة
            if (p.UpdateHole)
            {
                double tol = doc.ModelAbsoluteTolerance;

                // الهوست: التجويف/اللاميغ/الثقب بطول ثخانة المجموع (كما هو)
                var hpHost = new HolePlaceParams
                {
                    HeadType = p.HeadType,
                    Nominal = p.Nominal,
                    HoleType = p.HoleType,
                    Fit = p.Fit
                };
                // The host gets the full stack depth and the chosen head pocket; the other parts
                // get plain through holes only.
                HoleUpdater.UpdateHoleOnHostForBolt(doc, hostId, fr, stackT, hpHost, tol);

                // لكل قطعة إضافية: حدّد ثخانتها وقص ثقباً مدخلاً فقط (Through)
                var hpPatch = new HolePlaceParams
                {
                    HeadType = p.HeadType,
                    Nominal = p.Nominal,
                    HoleType = HoleType.Through,
                    Fit = p.Fit
                };

                for (int i = 0; i < patchIds.Count; i++)
                {
                    // ثخانة كل قطعة منفردة
                    double zPatch = PickUtil.MeasureStackThickness_OBB_GroupBBox(new List<Brep> { extraBreps[i] }, fr);

                    // احتياط: لو كانت الثخانة صفرية لأي سبب، استخدم ثخانة الهوست كحد أدنى
                    if (zPatch <= RhinoMath.ZeroTolerance)
                        zPatch = stackT;

                    HoleUpdater.UpdateHoleOnHostForBolt(doc, patchIds[i], fr, zPatch, hpPatch, tol);
                }
            }


            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
