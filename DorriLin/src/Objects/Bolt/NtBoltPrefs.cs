using System;
using System.Globalization;
using System.IO;

namespace DorriLin.Objects.Bolt
{
    /// <summary>
    /// Process-wide default bolt settings, persisted as key=value lines in a prefs.txt file under
    /// the user's application data folder.
    /// </summary>
    public static class NtBoltPrefs
    {
        /// <summary>
        /// These initial values stay in effect when the file is missing, or for any key that is
        /// absent or fails to parse.
        /// </summary>
        public static BoltHeadType HeadType = BoltHeadType.Hex;
        public static int NominalM = 12;
        public static double Length = 50.0;
        public static bool IncludeNut = true;
        public static int WasherCount = 2;
        public static HoleType Hole = HoleType.Through;
        public static FitClass Fit = FitClass.Normal;
        public static bool UpdateHole = true;

        /// <summary>
        /// Lets an edit dialog hand its values to CaptureFrom without depending on BoltingParams.
        /// It has no UpdateHole, so that setting is left unchanged.
        /// </summary>
        public interface BoltEditParamsLike
        {
            BoltHeadType HeadType { get; }
            int NominalM { get; }
            double Length { get; }
            bool IncludeNut { get; }
            int WasherCount { get; }
            HoleType Hole { get; }
            FitClass Fit { get; }
        }

        static bool _loaded;

        static string PrefDir()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(root, "NtBolting");
            return dir;
        }
        static string PrefPath() => Path.Combine(PrefDir(), "prefs.txt");

        /// <summary>
        /// Runs once per process. The flag is set before reading, so a failed read is not retried
        /// and Load never overwrites values changed later in memory.
        /// </summary>
        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                string path = PrefPath();
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                foreach (string ln in lines)
                {
                    // Splits at the first '=', so a value may itself contain '='. Lines without
                    // '=' and unknown keys are skipped.
                    int eq = ln.IndexOf('=');
                    if (eq < 0) continue;
                    string k = ln.Substring(0, eq).Trim();
                    string v = ln.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        case "head":
                            // Enum names are matched case-insensitively. A bad name keeps the
                            // previous value.
                            try { HeadType = (BoltHeadType)Enum.Parse(typeof(BoltHeadType), v, true); } catch { }
                            break;
                        case "m":
                            // The integer is parsed with the current culture. Zero or negative
                            // values are accepted here, while CaptureFrom rejects them.
                            int mm; if (int.TryParse(v, out mm)) NominalM = mm;
                            break;
                        case "len":
                            // The invariant culture matches Save, so "50.5" reads the same under a
                            // comma-decimal locale.
                            double L; if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out L)) Length = L;
                            break;
                        case "nut":
                            // Accepts "1" or "true" in any case. Anything else, including an empty
                            // value, gives false rather than keeping the previous value.
                            IncludeNut = v == "1" || v.ToLowerInvariant() == "true";
                            break;
                        case "wash":
                            // Clamped to 0..2, e.g. 5 gives 2 and -1 gives 0.
                            int w; if (int.TryParse(v, out w)) WasherCount = Math.Max(0, Math.Min(2, w));
                            break;
                        case "hole":
                            try { Hole = (HoleType)Enum.Parse(typeof(HoleType), v, true); } catch { }
                            break;
                        case "fit":
                            try { Fit = (FitClass)Enum.Parse(typeof(FitClass), v, true); } catch { }
                            break;
                        case "upd":
                            UpdateHole = v == "1" || v.ToLowerInvariant() == "true";
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file. I/O errors are swallowed, so a failed save is silent.
        /// </summary>
        public static void Save()
        {
            try
            {
                string dir = PrefDir();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = PrefPath();
                using (var sw = new StreamWriter(path, false))
                {
                    sw.WriteLine("head=" + HeadType.ToString());
                    sw.WriteLine("m=" + NominalM.ToString());
                    sw.WriteLine("len=" + Length.ToString(CultureInfo.InvariantCulture));
                    sw.WriteLine("nut=" + (IncludeNut ? "1" : "0"));
                    sw.WriteLine("wash=" + WasherCount.ToString());
                    sw.WriteLine("hole=" + Hole.ToString());
                    sw.WriteLine("fit=" + Fit.ToString());
                    sw.WriteLine("upd=" + (UpdateHole ? "1" : "0"));
                }
            }
            catch { }
        }

        public static void ApplyTo(BoltingParams p)
        {
            if (p == null) return;
            p.HeadType = HeadType;
            // Stored as a bare number and sent as text, e.g. 12 becomes "M12".
            p.DiameterText = "M" + NominalM.ToString();
            p.Length = Length;
            p.IncludeNut = IncludeNut;
            p.WasherCount = WasherCount;
            p.HoleType = Hole;
            p.Fit = Fit;
            p.UpdateHole = UpdateHole;
        }

        public static void CaptureFrom(BoltingParams p)
        {
            if (p == null) return;
            HeadType = p.HeadType;
            // Nominal 0 or below is treated as unparsed and keeps the previous size.
            int nm = p.Nominal; if (nm > 0) NominalM = nm;
            Length = p.Length;
            IncludeNut = p.IncludeNut;
            // Not clamped here, unlike in Load; out-of-range counts are clamped only on the next
            // load.
            WasherCount = p.WasherCount;
            Hole = p.HoleType;
            Fit = p.Fit;
            UpdateHole = p.UpdateHole;
        }

        public static void CaptureFrom(BoltEditParamsLike e)
        {
            if (e == null) return;
            HeadType = e.HeadType;
            if (e.NominalM > 0) NominalM = e.NominalM;
            Length = e.Length;
            IncludeNut = e.IncludeNut;
            WasherCount = e.WasherCount;
            Hole = e.Hole;
            Fit = e.Fit;
        }
    }
}
