/*
 * Edits a placed bolt, nut or washer block in a Rhino document. The command reads one picked
 * instance and branches on its block-name prefix. Bolts go through a dialog whose values first
 * come from the bolt's block name. Block definitions are ensured for the chosen size. The bolt and
 * the nuts and washers found on its axis are then swapped for new instances, and the bottom parts
 * can be shifted by the change in length. An optional host Brep can also have its hole updated.
 * Nuts and washers only get a diameter dialog and a one-block swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.Input;
using Rhino.Input.Custom;
// ReSharper disable AccessToStaticMemberViaDerivedType

namespace DorriLin.Objects.Bolt
{
    /// <summary>
    /// Rhino command that dispatches on the kind of block picked. Every path ends in either Cancel
    /// or a document change followed by a redraw.
    /// </summary>
    public class Nt_BoltEdit : Rhino.Commands.Command
    {
        public override string EnglishName => "nmBoltEdit";

        // ==================== ПАРАМЕТРЫ ДИАЛОГА ====================
        private class BoltEditParams
        {
            /// <summary>
            /// Field defaults are what the bolt dialog shows when the block name cannot be parsed.
            /// TryParseFromBoltName only overwrites the fields it manages to read.
            /// </summary>
            public BoltHeadType HeadType = BoltHeadType.Hex;
            public int NominalM = 12;
            public double Length = 50.0;
            public bool IncludeNut = true;
            /// <summary>
            /// The dialog clamps this to 0..2. It counts sides (top and bottom), not individual
            /// washers.
            /// </summary>
            public int WasherCount = 2;  // 0/1/2
            public bool MoveBottom = true;
        }

        /// <summary>
        /// Modal bolt dialog. Result is a new parameter set on Apply and null on Cancel or Match.
        /// RequestMatch tells Match apart from Cancel.
        /// </summary>
        private class BoltEditDialog : Dialog<BoltEditParams>
        {
            private readonly DropDown ddHead;
            private readonly DropDown ddDia;
            private readonly NumericUpDown numLen;
            private readonly CheckBox cbNut;
            private readonly DropDown ddWash;
            private readonly CheckBox cbMove;
            private readonly Button btnMatch;

            /// <summary>
            /// Set only by OnMatch. The caller builds a fresh dialog each round, so the flag never
            /// carries over between openings.
            /// </summary>
            public bool RequestMatch { get; private set; } = false;

            public BoltEditDialog(BoltEditParams init)
            {
                ddHead = new DropDown { Items = { "Hex", "SocketCap", "Button", "Countersunk" } };
                ddDia = new DropDown { Items = { "M6", "M8", "M10", "M12", "M14", "M16", "M20", "M24" } };
                // The length control accepts 10..500 in steps of 10. On Apply the value is still
                // rounded up to a multiple of 10, so a typed 43 is stored as 50.
                numLen = new NumericUpDown { MinValue = 10, MaxValue = 500, Increment = 10, DecimalPlaces = 0 };
                cbNut = new CheckBox { Text = "Include nut" };
                ddWash = new DropDown { Items = { "0", "1", "2" } };
                cbMove = new CheckBox { Text = "Move nut & bottom washer when length changes", Checked = true };
                btnMatch = new Button { Text = "Match…" };

                Title = "Edit Bolt";
                Padding = 12;
                MinimumSize = new Size(380, 0);

                // init
                ddHead.SelectedIndex = (int)init.HeadType;
                // The diameter list follows StdM index for index. A size missing from StdM, such
                // as 18 or 0, gives -1 and falls back to index 3, which is M12. The head dropdown
                // above is set by casting the enum to an index, and OnApply casts it back, so the
                // item order must follow the enum's order.
                int i = Array.IndexOf(StdM, init.NominalM);
                if (i < 0) i = 3; // M12 default
                ddDia.SelectedIndex = i;
                numLen.Value = init.Length;
                cbNut.Checked = init.IncludeNut;
                // Clamps the washer count into the three dropdown entries. For example, 5 becomes
                // 2 and -1 becomes 0.
                ddWash.SelectedIndex = Math.Max(0, Math.Min(2, init.WasherCount));
                cbMove.Checked = init.MoveBottom;

                var ok = new Button { Text = "Apply" };
                var cancel = new Button { Text = "Cancel" };
                btnMatch.Click += OnMatch;
                ok.Click += OnApply;
                cancel.Click += OnCancel;

                Content = new TableLayout
                {
                    Spacing = new Size(8, 6),
                    Rows =
                    {
                        new TableRow(new TableCell(new Label{Text="Head type"}), ddHead),
                        new TableRow(new TableCell(new Label{Text="Diameter"}), ddDia),
                        new TableRow(new TableCell(new Label{Text="Length (mm)"}), numLen),
                        new TableRow(new TableCell(new Label{Text="Nut"}), cbNut),
                        new TableRow(new TableCell(new Label{Text="Washers (top+bottom)"}), ddWash),
                        new TableRow(new TableCell(cbMove)),
                        null,
                        new TableRow(new TableCell(new StackLayout{ Orientation = Orientation.Horizontal, Spacing = 8,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Items = { btnMatch, ok, cancel }
                        }))
                    }
                };
            }

            /// <summary>
            /// Match closes the dialog with a null Result, exactly like Cancel. The caller must
            /// check RequestMatch before it treats null as a cancel.
            /// </summary>
            private void OnMatch(object s, EventArgs e)
            {
                RequestMatch = true;
                Result = null;
                Close();
            }

            private void OnApply(object s, EventArgs e)
            {
                // A negative diameter index (nothing selected) is clamped to 0, which maps to M6.
                // The washer count is the selected index, because the items are "0", "1" and "2"
                // in order. An indeterminate MoveBottom checkbox counts as checked, while
                // IncludeNut needs an explicit true.
                Result = new BoltEditParams
                {
                    HeadType = (BoltHeadType)ddHead.SelectedIndex,
                    NominalM = StdM[Math.Max(0, ddDia.SelectedIndex)],
                    Length = RoundUpTo10((double)numLen.Value), // ← округлить до 10 мм вверх
                    IncludeNut = cbNut.Checked == true,
                    WasherCount = ddWash.SelectedIndex,
                    MoveBottom = cbMove.Checked ?? true
                };
                Close();
            }

            private void OnCancel(object s, EventArgs e) { Result = null; Close(); }
        }

        /// <summary>
        /// Shared table of nominal diameters. The order must match the M-size items in all three
        /// dialogs, because indexes convert to sizes through this array.
        /// </summary>
        private static int[] StdM = { 6, 8, 10, 12, 14, 16, 20, 24 };
        /// <summary>
        /// Rounds up to the next multiple of 10. Example: 43 → ceil(4.3) = 5 → 50. A value already
        /// on a multiple, such as 50, is kept.
        /// </summary>
        private static double RoundUpTo10(double v) => Math.Ceiling(v / 10.0) * 10.0;

        // ==================== УТИЛИТЫ ПРОЕКТА ====================
        private enum PickKind { Unknown, Bolt, Nut, Washer }
        
        /// <summary>
        /// Prompts for one block instance and classifies it by the prefix of its definition name,
        /// ignoring case. It returns false on cancel, on a non-instance object, or on an unknown
        /// prefix, and prints a message only for the last case.
        /// </summary>
        private static bool PickAnyAssemblyInstance(RhinoDoc doc, out InstanceObject inst, out PickKind kind)
        {
            inst = null; kind = PickKind.Unknown;
            var go = new GetObject();
            // просим выбрать блок, GetObject вернёт любой блок — мы потом отфильтруем по префиксу
            go.SetCommandPrompt("Select a Bolt/Nut/Washer block");
            // Limits picking to block references, so the cast to InstanceObject below normally
            // succeeds.
            go.GeometryFilter = ObjectType.InstanceReference; // только block instance

            if (go.Get() != GetResult.Object) return false;

            var io = go.Object(0).Object() as InstanceObject;
            if (io == null) return false;

            // A missing definition gives an empty name. That matches no prefix, so it is reported
            // and rejected like any other foreign block.
            var n = io.InstanceDefinition?.Name ?? "";
            if (n.StartsWith("Bolt_", StringComparison.OrdinalIgnoreCase)) kind = PickKind.Bolt;
            else if (n.StartsWith("Nut_", StringComparison.OrdinalIgnoreCase)) kind = PickKind.Nut;
            else if (n.StartsWith("Washer_", StringComparison.OrdinalIgnoreCase)) kind = PickKind.Washer;
            else
            {
                RhinoApp.WriteLine("Block name should start with Bolt_, Nut_ or Washer_.");
                return false;
            }

            inst = io;
            return true;
        }

        /// <summary>
        /// Swaps one instance for an instance of another definition. It keeps the placement
        /// transform and the layer index, and returns the new object. A null or empty name deletes
        /// the instance and returns null. An unknown definition name leaves the instance untouched
        /// and returns it.
        /// </summary>
        private static InstanceObject ReplaceInstanceKeepingXform(RhinoDoc doc, InstanceObject io, string newBlockName)
        {
            if (io == null) return null;
            // No block name means the part is left out now (nut unchecked, no washers): it is removed.
            if (string.IsNullOrEmpty(newBlockName)) { doc.Objects.Delete(io, true); return null; }

            // This check runs before anything is deleted, so a missing definition never removes
            // the old part.
            var def = doc.InstanceDefinitions.Find(newBlockName, true);
            if (def == null) return io;

            // The transform and layer are read before the delete, because the old object is gone
            // afterwards. Only the layer index is carried over from the old attributes.
            var xf = io.InstanceXform;
            var layerIndex = io.Attributes.LayerIndex;

            doc.Objects.Delete(io, true);
            var id = doc.Objects.AddInstanceObject(def.Index, xf);
            var ro = doc.Objects.FindId(id);
            if (ro != null)
            {
                var attr = ro.Attributes;
                attr.LayerIndex = layerIndex;   // вернуть на тот же слой, что был у удалённого блока
                ro.CommitChanges();
            }
            return ro as InstanceObject;
        }
        
        /// <summary>
        /// Collects the nuts and washers found around one bolt. Washers are split by which way they
        /// face along the bolt axis.
        /// </summary>
        private class AssemblyRefs
        {
            public List<InstanceObject> TopWashers = new List<InstanceObject>();
            public List<InstanceObject> BottomWashers = new List<InstanceObject>();
            public List<InstanceObject> Nuts = new List<InstanceObject>();
        }

        // ищем шайбы/гайки, по позиции вокруг болта (ось Z болта)
        private static AssemblyRefs FindAssemblySiblings(RhinoDoc doc, InstanceObject bolt)
        {
            var refs = new AssemblyRefs();
            if (bolt == null) return refs;

            // The bolt's local frame is rebuilt by mapping world XY through the block transform.
            // Its origin and Z axis define the axis line that parts are tested against.
            var plBolt = Plane.WorldXY;
            plBolt.Transform(bolt.InstanceXform);
            var p0 = plBolt.Origin;     // центр болта
            var z0 = plBolt.ZAxis; z0.Unitize();

            // cos 5° ≈ 0.996. A part whose Z axis is within 5° of the bolt axis, in either
            // direction, passes the parallel test below.
            double cosThr = Math.Cos(RhinoMath.ToRadians(5.0)); // ось ~ совпадает (≤5°)
            // The match radius never drops below 1 mm. Example: with a tolerance of 0.01 this
            // gives tol = 1.0, so parts whose origin lies within 2.0 mm of the bolt axis are
            // gathered.
            var tol = Math.Max(1.0, doc.ModelAbsoluteTolerance * 10.0);

            // Scans every block reference in the document on each call. The cost grows with the
            // total number of instances, not with the size of the assembly.
            foreach (var ro in doc.Objects.GetObjectList(ObjectType.InstanceReference))
            {
                var io = ro as InstanceObject;
                // Skips the bolt itself by id. Other bolts are dropped next by the name filter, so
                // only Washer_ and Nut_ blocks can be collected.
                if (io == null || io.Id == bolt.Id) continue;

                var name = io.InstanceDefinition?.Name ?? "";
                if (!name.StartsWith("Washer_", StringComparison.OrdinalIgnoreCase) &&
                    !name.StartsWith("Nut_", StringComparison.OrdinalIgnoreCase))
                    continue;

                var pl = Plane.WorldXY; pl.Transform(io.InstanceXform);
                var p = pl.Origin;

                // 1) На оси болта (шайбы и гайка сидят на стержне)
                if (p.DistanceTo(p0 + z0 * ((p - p0) * z0)) > (2.0 * tol)) continue;

                // 2) Ось шайбы/гайки должна быть почти параллельна оси болта
                var z = pl.ZAxis; z.Unitize();
                // Uses the absolute value of the dot product, so an upside-down nut or washer
                // still counts as on-axis. Facing is only used later, to sort washers.
                if (Math.Abs(z * z0) < cosThr) continue;

                // 3) Разделяем по направлению вдоль оси
                if (name.StartsWith("Nut_", StringComparison.OrdinalIgnoreCase)) { refs.Nuts.Add(io); continue; }

                // The washer under the head faces the bolt's +Z; the one under the stack sits on
                // the bottom plane and faces back (-Z). Positive s counts as a top washer, so the
                // facing sorts them wherever along the axis they lie.
                double s = z * z0;                    // >0 «сверху», <0 «снизу»
                // A washer facing exactly perpendicular (s = 0) would go to the bottom list. The
                // parallel test above already rules that out.
                if (s > 0) refs.TopWashers.Add(io);
                else refs.BottomWashers.Add(io);
            }
            return refs;
        }
        
        /// <summary>
        /// Linear scan for the first Bolt_ instance whose NT_ASM_ID user string equals asmId
        /// exactly. A null or empty id returns null without scanning.
        /// </summary>
        private static InstanceObject FindBoltByAsmId(RhinoDoc doc, string asmId)
        {
            if (string.IsNullOrEmpty(asmId)) return null;
            foreach (var ro in doc.Objects.GetObjectList(ObjectType.InstanceReference))
            {
                var io = ro as InstanceObject; if (io == null) continue;
                var name = io.InstanceDefinition?.Name ?? "";
                if (!name.StartsWith("Bolt_", StringComparison.OrdinalIgnoreCase)) continue;

                // GetUserString gives null when the key is absent, and that never equals a
                // non-empty asmId.
                var v = io.Attributes.GetUserString("NT_ASM_ID");
                if (v == asmId) return io;
            }
            return null;
        }
        
        /// <summary>
        /// Fills parameters from a name such as Bolt_Hex_M12x50. Each part that fails to parse
        /// keeps its default, and the method returns true in every case, so callers ignore the
        /// return value.
        /// </summary>
        private static bool TryParseFromBoltName(string name, out BoltEditParams p)
        {
            p = new BoltEditParams();
            try
            {
                // Example: "Bolt_Hex_M12x50" splits into Bolt | Hex | M12x50. With fewer than
                // three parts, every field keeps its default.
                var parts = (name ?? "").Split('_'); // Bolt_Type_M12x50
                if (parts.Length >= 3)
                {
                    var t = parts[1];
                    try { p.HeadType = (BoltHeadType)Enum.Parse(typeof(BoltHeadType), t, true); } catch { }

                    var df = parts[2];
                    // For "M12x50", iM = 0 and ix = 3. The diameter text is Substring(1, 2) = "12"
                    // and the length text is "50". A name with no 'x' after the 'M' leaves both
                    // defaults in place.
                    int iM = df.IndexOf('M');            // "M12x50"
                    int ix = df.IndexOf('x');
                    if (iM >= 0 && ix > iM)
                    {
                        var dStr = df.Substring(iM + 1, ix - iM - 1);
                        if (int.TryParse(dStr, out int dInt)) p.NominalM = dInt;

                        // A name ending right after 'x' falls back to the text "50". Lengths are
                        // parsed with invariant culture, so "50.5" reads the same on any locale.
                        var lStr = ix + 1 < df.Length ? df.Substring(ix + 1) : "50";
                        if (double.TryParse(lStr, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double lmm))
                            p.Length = lmm;
                    }
                }
            }
            catch { /* оставляем дефолты */ }
            // Callers always receive a usable parameter object, even for an unparsable name.
            return true;
        }
        
        // ==================== ОСНОВНАЯ КОМАНДА ====================
                
        // проверка/создание определений блоков
        private static void EnsureOrCreateAssemblyDefs(RhinoDoc doc, BoltEditParams p,
            out string boltName, out string washerName, out string nutName)
        {
            // Maps the dialog values onto the modeler's parameter type with a through hole and
            // normal fit. The bolt definition is then ensured before its block name is taken.
            var bp = new BoltingParams
            {
                HeadType = p.HeadType,
                DiameterText = "M" + p.NominalM,
                Length = p.Length,
                IncludeNut = p.IncludeNut,
                WasherCount = p.WasherCount,
                HoleType = HoleType.Through,
                Fit = FitClass.Normal
            };

            BoltModeler.EnsureBoltDefinition(doc, bp);
            boltName = BoltModeler.BoltBlockName(bp);
            // No washer block for a countersunk head or for zero washers. The null name later
            // makes ReplaceInstanceKeepingXform delete the existing washers instead of swapping
            // them.
            washerName = (p.HeadType == BoltHeadType.Countersunk || p.WasherCount <= 0)
                ? null
                : BoltModeler.WasherBlockName(p.NominalM);

            if (washerName != null) BoltModeler.EnsureWasherDefinition(doc, p.NominalM);

            // Likewise, an unchecked nut gives a null name, and existing nuts are removed instead
            // of swapped.
            nutName = p.IncludeNut ? BoltModeler.NutBlockName(p.NominalM) : null;
            if (nutName != null) BoltModeler.EnsureNutDefinition(doc, p.NominalM);
        }
        
        /// <summary>
        /// Finds the host face where the bolt axis enters and returns a plane on it, with Z turned
        /// to follow the bolt axis. It returns false and leaves plTop unset when there is no host,
        /// no hit, or no face frame.
        /// </summary>
        private static bool TryMakeTopPlaneFromBolt(InstanceObject bolt, Rhino.Geometry.Brep host, double tol, out Plane plTop)
        {
            plTop = Plane.Unset;
            if (bolt == null || host == null) return false;

            // 1) Дано: позиция/ось блока болта
            var pl = Plane.WorldXY;
            pl.Transform(bolt.InstanceXform);
            var p0 = pl.Origin;
            var z = pl.ZAxis; z.Unitize();

            // 2) Трассируем луч через тело вдоль оси: [p0 + z*R, p0 - z*R] (координаты мм → безопасно)
            const double R = 1e4; // 10 м — хватит перекрыть любую модель
            // Builds a 20 m segment centred on the bolt origin. Any host within 10 m along the
            // axis is crossed.
            var pA = p0 + z * R;     // «вверх»
            var pB = p0 - z * R;     // «вниз»
            var line = new Rhino.Geometry.Line(pA, pB);
            var lineCrv = new Rhino.Geometry.LineCurve(line);

            // 3) Intersect линии с Brep → берём ТОЧКУ пересечения с наименьшим параметром (первую от pA)
            if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(lineCrv, host, tol, out var _, out var hits)) return false;
            if (hits == null || hits.Length == 0) return false;

            // выбор по параметру на линии
            double best = double.MaxValue;
            // The hit with the smallest parameter is the one nearest pA. That is the entry point
            // furthest along the bolt's +Z, which is the top face.
            Point3d chosen = hits[0];

            foreach (var hp in hits)
            {
                if (!lineCrv.ClosestPoint(hp, out var t)) continue;
                if (t < best) { best = t; chosen = hp; }
            }

            // 4) Находим грань, на которой лежит точка пересечения
            if (!host.ClosestPoint(chosen, out var pRay, out var compIdx, out var u, out var v, tol, out var nrm))
                return false;

            // 5) Берём фрейм этой грани и ориентируем его Z вдоль оси болта
            var face = host.Faces[compIdx.Index];
            // The face's own UV at the hit is needed for FrameAt. The Brep-level ClosestPoint
            // above is used only to learn which face was hit.
            if (!face.ClosestPoint(chosen, out var fu, out var fv)) return false;
            if (!face.FrameAt(fu, fv, out var frame)) return false;   // XY грани + нормаль
            // The first flip turns the frame normal outward for faces stored reversed. The second
            // flip then makes the frame's Z agree with the bolt axis whatever way the face points.
            if (face.OrientationIsReversed) frame.Flip();             // стандартная ориентация
            if (frame.ZAxis * z < 0) frame.Flip();                    // ось сонаправлена с осью болта

            // The frame origin is moved onto the exact ray hit rather than left at the face
            // evaluation point.
            frame.Origin = chosen;                                    // точное попадание в «контакт»
            plTop = frame;
            return true;
        }
        
        /// <summary>
        /// A failed or rejected pick cancels the command. Otherwise the part kind decides which
        /// editor runs.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1) выбор любого компонента сборки
            if (!PickAnyAssemblyInstance(doc, out var inst, out var kind))
                return Result.Cancel;

            switch (kind)
            {
                case PickKind.Bolt:   return RunBoltEditor(doc, inst);
                case PickKind.Nut:    return RunNutEditor(doc, inst);
                case PickKind.Washer: return RunWasherEditor(doc, inst);
                default:              return Result.Cancel;
            }
        }

        /// <summary>
        /// Sequence: read the current parameters from the block name, optionally pick a host, and
        /// loop the dialog until Apply or Cancel. Then ensure definitions, collect the on-axis
        /// parts, swap the bolt, washers and nuts, optionally shift the bottom parts, and finally
        /// update the host hole.
        /// </summary>
        private Result RunBoltEditor(RhinoDoc doc, InstanceObject boltInst)
        {
            // 2) текущие параметры из имени блока (быстрый старт)
            TryParseFromBoltName(boltInst.InstanceDefinition.Name, out var p);
            // The original length is kept apart from p, because Match can replace p with another
            // bolt's values, and dz must stay relative to the edited bolt.
            double origLength = p.Length;
            // 3) (опционально) выбрать хост для апдейта дырочки
            PickHost(out var hostId, out var hostBrep);

            BoltEditDialog dlg;
            BoltEditParams res;

            // Each Match pick rebuilds the dialog, seeded from the picked bolt, and reopens it. A
            // pick that is cancelled or is not a bolt reopens it with the previous values.
            while (true)
            {
                dlg = new BoltEditDialog(p) { Owner = RhinoEtoApp.MainWindow };
                res = dlg.ShowModal();

                if (dlg.RequestMatch)
                {
                    if (PickAnyAssemblyInstance(doc, out var inst2, out var kind) && kind == PickKind.Bolt)
                    {
                        TryParseFromBoltName(inst2.InstanceDefinition.Name, out var p2);
                        var refs = FindAssemblySiblings(doc, inst2);

                        // Match copies what is present around the other bolt. A side with any
                        // washer counts once. For example, one top washer and two bottom washers
                        // give WasherCount 2.
                        p2.IncludeNut = refs.Nuts.Count > 0;
                        int washersCount = 0;
                        if (refs.TopWashers.Count > 0) washersCount += 1;
                        if (refs.BottomWashers.Count > 0) washersCount += 1;
                        p2.WasherCount = washersCount;

                        p = p2; // обновляем параметры из выбранного соседа
                        // Диалог откроется снова через цикл ↑
                        continue;
                    }
                    // если выбрали не болт — просто снова откроем диалог
                    continue;
                }

                // Reached only when Match was not pressed, so null here means Cancel or the window
                // was closed.
                if (res == null)
                    return Result.Cancel; // пользователь нажал Cancel

                break; // Apply
            }

            // 3) подготовить целевые имена блоков
            EnsureOrCreateAssemblyDefs(doc, res, out var boltBlockName, out var washerBlockName, out var nutBlockName);

            // 4) найти связанные инстансы до удаления
            var refsToMove = FindAssemblySiblings(doc, boltInst);

            // 5) рассчитать deltaZ
            double dz = res.Length - origLength;

            // 6) обновить болт и шайбы/гайку
            var newBolt = ReplaceInstanceKeepingXform(doc, boltInst, boltBlockName);

            // When washerBlockName is null (countersunk head or 0 washers),
            // ReplaceInstanceKeepingXform removes these washers. The same holds for nuts when the
            // nut is unchecked.
            foreach (var w in refsToMove.TopWashers)   ReplaceInstanceKeepingXform(doc, w, washerBlockName);
            // Bottom washers get the same block as the top ones. Nothing is mirrored here, because
            // each replacement keeps the transform of the instance it replaces.
            foreach (var w in refsToMove.BottomWashers) ReplaceInstanceKeepingXform(doc, w, washerBlockName);
            // Nuts are swapped or, with the nut unchecked, deleted through the null block name.
            foreach (var n in refsToMove.Nuts)         ReplaceInstanceKeepingXform(doc, n, nutBlockName);

            // 6.1) потайная головка — верхние шайбы убираем
            if (res.HeadType == BoltHeadType.Countersunk)
            {
                // Countersunk heads take no top washer.
                foreach (var w in refsToMove.TopWashers)
                    doc.Objects.Delete(w, true);
            }

            // 7) сдвигаем нижние части на dz
            if (Math.Abs(dz) > RhinoMath.ZeroTolerance && res.MoveBottom)
            {
                // The parts were just replaced by new instances, so they are gathered again.
                refsToMove = FindAssemblySiblings(doc, newBolt);
                // Example: the original length is 50 and the new one is 70, so dz = 20 and the nut
                // and bottom washer move 20 mm. A new length of 43 rounds to 50, which gives dz =
                // 0 and no move.
                var plBolt = Plane.WorldXY;
                plBolt.Transform(boltInst.InstanceXform);
                var zAxis = plBolt.ZAxis;

                // The shank runs along the bolt's -Z as placed by its block transform, so its tail
                // moves by -dz along Z.
                var tr = Rhino.Geometry.Transform.Translation(zAxis * -dz);
                // Moved in place with deleteOriginal = true, so each object keeps its id.
                foreach (var w in refsToMove.BottomWashers) doc.Objects.Transform(w, tr, true);
                foreach (var n in refsToMove.Nuts)         doc.Objects.Transform(n, tr, true);
            }

            // 8) апдейт дырочки на хосте (если выбрали)
            if (hostBrep != null)
            {
                // The hole step runs only when PickHost produced a Brep. A skipped pick, or a
                // picked mesh, leaves it null.
                var tol = doc.ModelAbsoluteTolerance;

                // ось и «верх» по БЛОКУ БОЛТА
                if (!TryMakeTopPlaneFromBolt(boltInst, hostBrep, tol, out var plTop))
                    plTop = Plane.WorldXY; // фоллбэк

                // Stack thickness is measured for the host alone, against the top plane. If no top
                // plane was found, world XY is used instead.
                double total = PickUtil.MeasureStackThickness_OBB_GroupBBox(new List<Rhino.Geometry.Brep>{ hostBrep }, plTop);

                var hp = new HolePlaceParams
                {
                    HeadType = res.HeadType,
                    Nominal  = res.NominalM,
                    HoleType = HoleType.Through,
                    Fit      = FitClass.Normal
                };

                // The hole spec uses the new head and diameter with a through hole and normal fit,
                // the same values used for the bolt definition.
                HoleUpdater.UpdateHoleOnHostForBolt(doc, hostId, plTop, total, hp, tol);
            }

            // The redraw runs even when the hole step was skipped.
            doc.Views.Redraw();
            return Result.Success;
        }
        
        // выбор хоста для апдейта дырочки (Enter — пропустить)
        private static void PickHost(out Guid id, out Rhino.Geometry.Brep brep)
        {
            // Defaults mean "no host". They stay in place when the user presses Enter or cancels.
            id = Guid.Empty; brep = null;
            var go = new GetObject();
            go.SetCommandPrompt("Select host Brep for hole update (Enter = skip)");
            // Meshes can be picked, but none of the conversions below applies to them, so brep
            // stays null for a mesh while id is still set.
            go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.Extrusion | ObjectType.Mesh;
            go.SubObjectSelect = false;

            var res = go.Get();
            if (res != GetResult.Object) return;

            id = go.Object(0).ObjectId;
            var g = go.Object(0).Geometry();
            // Tries Brep, then Extrusion, then Surface. The first that applies supplies the Brep.
            brep = g as Rhino.Geometry.Brep
                    ?? (g as Extrusion)?.ToBrep()
                    ?? (g as Surface)?.ToBrep();
        }
        
        /// <summary>
        /// Reads the current size from the nut's block name, shows the diameter dialog, ensures the
        /// nut definition for the chosen size, and swaps only this one instance.
        /// </summary>
        private Result RunNutEditor(RhinoDoc doc, InstanceObject nutInst)
        {
            int currentM = 12;
            var name = nutInst.InstanceDefinition?.Name ?? "Nut_M12";
            // For "Nut_M12" the text after 'M' is "12". When the parse fails, TryParse writes 0 to
            // currentM, and the dialog then falls back to M12.
            var idx = name.IndexOf('M'); if (idx >= 0) int.TryParse(name.Substring(idx + 1), out currentM);

            var dlg = new NutEditDialog(currentM) { Owner = RhinoEtoApp.MainWindow };
            int res = dlg.ShowModal();
            // The dialog returns 0 on Cancel, and every StdM size is positive, so any value above
            // zero means Apply.
            if (res <= 0) return Result.Cancel;

            BoltModeler.EnsureNutDefinition(doc, res);
            var toBlock = BoltModeler.NutBlockName(res);

            // The nut keeps its place and layer. Its bolt and washers are not touched.
            ReplaceInstanceKeepingXform(doc, nutInst, toBlock);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Diameter-only dialog. It returns the chosen StdM size, or 0 for Cancel.
        /// </summary>
        private class NutEditDialog : Dialog<int>
        {
            private readonly DropDown ddDia;
            public NutEditDialog(int initM)
            {
                ddDia = new DropDown { Items = { "M6","M8","M10","M12","M14","M16","M20","M24" } };

                Title = "Edit Nut";
                Padding = 12;
                MinimumSize = new Size(260, 0);

                // A size not found in StdM selects M12.
                int i = Array.IndexOf(StdM, initM); if (i < 0) i = 3; // M12 default
                ddDia.SelectedIndex = i;

                var ok = new Button { Text = "Apply" };
                var cancel = new Button { Text = "Cancel" };
                // A negative selection index is clamped to 0, which gives M6.
                ok.Click += (s,e)=>{ Result = StdM[Math.Max(0, ddDia.SelectedIndex)]; Close(); };
                cancel.Click += (s,e)=>{ Result = 0; Close(); };

                Content = new TableLayout
                {
                    Spacing = new Size(8,6),
                    Rows =
                    {
                        new TableRow(new TableCell(new Label{Text="Diameter"}), ddDia),
                        null,
                        new TableRow(new TableCell(new StackLayout{ Orientation = Orientation.Horizontal, Spacing=8,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Items = { ok, cancel } }))
                    }
                };
            }
        }
        
        /// <summary>
        /// Same flow as the nut editor, but it ensures and assigns a washer block instead.
        /// </summary>
        private Result RunWasherEditor(RhinoDoc doc, InstanceObject washerInst)
        {
            int currentM = 12;
            var name = washerInst.InstanceDefinition?.Name ?? "Washer_M12";
            // For "Washer_M12", 'M' is at index 7 and "12" is parsed. A failed parse leaves 0, and
            // the dialog then opens on M12.
            var idx = name.IndexOf('M'); if (idx >= 0) int.TryParse(name.Substring(idx + 1), out currentM);

            var dlg = new WasherEditDialog(currentM) { Owner = RhinoEtoApp.MainWindow };
            int res = dlg.ShowModal();
            // Zero means Cancel, so the washer is left as it was.
            if (res <= 0) return Result.Cancel;

            BoltModeler.EnsureWasherDefinition(doc, res);
            var toBlock = BoltModeler.WasherBlockName(res);

            // Only this washer is swapped, keeping its transform and layer.
            ReplaceInstanceKeepingXform(doc, washerInst, toBlock);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Same shape as the nut dialog, titled for washers. It returns a StdM size on Apply and 0
        /// on Cancel.
        /// </summary>
        private class WasherEditDialog : Dialog<int>
        {
            private readonly DropDown ddDia;
            public WasherEditDialog(int initM)
            {
                ddDia = new DropDown { Items = { "M6","M8","M10","M12","M14","M16","M20","M24" } };
                Title = "Edit Washer";
                Padding = 12;
                MinimumSize = new Size(260, 0);

                // Index 3 is M12 in StdM, used when initM is not a standard size.
                int i = Array.IndexOf(StdM, initM); if (i < 0) i = 3;
                ddDia.SelectedIndex = i;

                var ok = new Button { Text = "Apply" };
                var cancel = new Button { Text = "Cancel" };
                // A negative selection falls back to M6. Closing the window without a button
                // leaves the default result, which the caller also treats as cancel.
                ok.Click += (s,e)=>{ Result = StdM[Math.Max(0, ddDia.SelectedIndex)]; Close(); };
                cancel.Click += (s,e)=>{ Result = 0; Close(); };

                Content = new TableLayout
                {
                    Spacing = new Size(8,6),
                    Rows =
                    {
                        new TableRow(new TableCell(new Label{Text="Diameter"}), ddDia),
                        null,
                        new TableRow(new TableCell(new StackLayout{
                            Orientation = Orientation.Horizontal, Spacing=8,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Items = { ok, cancel } }))
                    }
                };
            }
        }
    }
}
